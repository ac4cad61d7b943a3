// Replacement for LibUsbDotNet, which no registry here serves. It holds only the members that
// Device.cs calls and hands the work on to Debian's libusb-1.0 (package libusb-1.0-0).
using System;
using System.Runtime.InteropServices;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.Main
{
	/// <summary>Selects a device by vendor and product id.</summary>
	public class UsbDeviceFinder
	{
		public int Vid { get; private set; }
		public int Pid { get; private set; }

		public UsbDeviceFinder(int vid, int pid)
		{
			Vid = vid;
			Pid = pid;
		}
	}
}

namespace LibUsbDotNet
{
	/// <summary>A whole USB device: configuration and interface selection.</summary>
	public interface IUsbDevice
	{
		bool SetConfiguration(byte config);
		bool ClaimInterface(int interfaceID);
		bool ReleaseInterface(int interfaceID);
	}

	/// <summary>A device opened through libusb-1.0.</summary>
	public class UsbDevice : IUsbDevice
	{
		const string Lib = "libusb-1.0.so.0";
		[DllImport(Lib)] static extern int libusb_init(out IntPtr ctx);
		[DllImport(Lib)] static extern void libusb_exit(IntPtr ctx);
		[DllImport(Lib)] static extern IntPtr libusb_open_device_with_vid_pid(IntPtr ctx, ushort vid, ushort pid);
		[DllImport(Lib)] static extern void libusb_close(IntPtr handle);
		[DllImport(Lib)] static extern int libusb_set_configuration(IntPtr handle, int config);
		[DllImport(Lib)] static extern int libusb_claim_interface(IntPtr handle, int iface);
		[DllImport(Lib)] static extern int libusb_release_interface(IntPtr handle, int iface);

		static IntPtr context = IntPtr.Zero;
		IntPtr handle;

		UsbDevice(IntPtr handle)
		{
			this.handle = handle;
		}

		/// <summary>Opens the first device that matches, or returns null when none is attached.</summary>
		public static UsbDevice OpenUsbDevice(UsbDeviceFinder finder)
		{
			if (context == IntPtr.Zero && libusb_init(out context) != 0)
			{
				context = IntPtr.Zero;
				return null;
			}
			IntPtr h = libusb_open_device_with_vid_pid(context, (ushort)finder.Vid, (ushort)finder.Pid);
			return h == IntPtr.Zero ? null : new UsbDevice(h);
		}

		/// <summary>Frees the libusb context; devices still open are not closed.</summary>
		public static void Exit()
		{
			if (context == IntPtr.Zero) return;
			libusb_exit(context);
			context = IntPtr.Zero;
		}

		public bool IsOpen
		{
			get { return handle != IntPtr.Zero; }
		}

		public bool Close()
		{
			if (handle == IntPtr.Zero) return false;
			libusb_close(handle);
			handle = IntPtr.Zero;
			return true;
		}

		public bool SetConfiguration(byte config)
		{
			return IsOpen && libusb_set_configuration(handle, config) == 0;
		}

		public bool ClaimInterface(int interfaceID)
		{
			return IsOpen && libusb_claim_interface(handle, interfaceID) == 0;
		}

		public bool ReleaseInterface(int interfaceID)
		{
			return IsOpen && libusb_release_interface(handle, interfaceID) == 0;
		}
	}
}
