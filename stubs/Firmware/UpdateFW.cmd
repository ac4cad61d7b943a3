#!/bin/sh
# Stand-in for the programmer box's firmware updater: it "flashes" the box stand-in by setting the
# firmware version in the box file (TF2_BOX) to the one Device expects (23).
[ -n "$TF2_BOX" ] && [ -f "$TF2_BOX" ] || exit 1
sed -i 's/^I [0-9]*/I 23/' "$TF2_BOX"
