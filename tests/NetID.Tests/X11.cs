/*
 * Drives an X display for tests through libX11 and XTest: it types keys, finds a window by name
 * with a depth-first walk of the window tree, clicks inside that window, and asks the window
 * manager to close a window. Type, Find and Click use a display pointer the caller opens with
 * XOpenDisplay and must close. CloseByWindowManager opens and closes its own display.
 */
using System;
using System.Runtime.InteropServices;

namespace NetID.Tests
{
	// What a person does on the X display: types, clicks a window found by its name (Mono names each
	// control's window after its text) and closes a window with the window manager's close
	static class X11
	{
		[DllImport("libX11.so.6")] public static extern IntPtr XOpenDisplay(IntPtr name);
		[DllImport("libX11.so.6")] public static extern int XCloseDisplay(IntPtr display);
		[DllImport("libX11.so.6")] public static extern IntPtr XDefaultRootWindow(IntPtr display);
		[DllImport("libX11.so.6")] static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
		[DllImport("libX11.so.6")] static extern int XFlush(IntPtr display);
		[DllImport("libX11.so.6")] static extern int XFree(IntPtr data);
		[DllImport("libX11.so.6")] static extern int XFetchName(IntPtr display, IntPtr w, out IntPtr name);
		[DllImport("libX11.so.6")] static extern int XQueryTree(IntPtr display, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
		[DllImport("libX11.so.6")] static extern bool XTranslateCoordinates(IntPtr display, IntPtr from, IntPtr to, int x, int y, out int toX, out int toY, out IntPtr child);
		[DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
		[DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr display, IntPtr w, bool propagate, IntPtr mask, ref XClientMessageEvent e);
		[DllImport("libXtst.so.6")] static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, int press, UIntPtr delay);
		[DllImport("libXtst.so.6")] static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, UIntPtr delay);
		[DllImport("libXtst.so.6")] static extern int XTestFakeButtonEvent(IntPtr display, uint button, int press, UIntPtr delay);

		[StructLayout(LayoutKind.Sequential)]
		struct XClientMessageEvent
		{
			/// <summary>
			/// The fields follow Xlib's client-message layout, with the five IntPtr fields holding
			/// the message's data as longs when format is 32.
			/// </summary>
			public int type; public IntPtr serial; public int send_event; public IntPtr display, window, message_type;
			public int format; public IntPtr data0, data1, data2, data3, data4;
		}

		// lower-case letters and Enter
		public static void Type(IntPtr x, string keys)
		{
			foreach (char c in keys)
			{
				// Keysyms for ASCII letters equal their character codes, so 'a' (0x61) passes
				// through as is, while '\n' maps to the Return keysym 0xff0d.
				byte code = XKeysymToKeycode(x, (IntPtr)(c == '\n' ? 0xff0d : c));
				// Press (1) and then release (0), with no delay.
				XTestFakeKeyEvent(x, code, 1, UIntPtr.Zero);
				XTestFakeKeyEvent(x, code, 0, UIntPtr.Zero);
			}
			// Without a flush the queued fake events may not reach the server before the method
			// returns.
			XFlush(x);
		}

		// the first window named 'name' at or below w, else zero
		public static IntPtr Find(IntPtr x, IntPtr w, string name)
		{
			IntPtr text, root, parent, children, found = IntPtr.Zero;
			int count;
			// XFetchName returns nonzero when the window has a name; the returned string is freed
			// after it is compared.
			if (XFetchName(x, w, out text) != 0 && text != IntPtr.Zero)
			{
				bool same = Marshal.PtrToStringAnsi(text) == name;
				XFree(text);
				if (same) return w;
			}
			// A zero window, or a failed tree query, ends this branch with zero.
			if (w == IntPtr.Zero || XQueryTree(x, w, out root, out parent, out children, out count) == 0) return IntPtr.Zero;
			// The loop stops at the first match, and each child is read from the returned array as
			// a pointer-sized window ID.
			for (int i = 0; i < count && found == IntPtr.Zero; i++)
				found = Find(x, Marshal.ReadIntPtr(children, i * IntPtr.Size), name);
			if (children != IntPtr.Zero) XFree(children);
			return found;
		}

		public static void Click(IntPtr x, IntPtr w)
		{
			int rx, ry;
			IntPtr child;
			// The point (5,5) inside the window becomes root coordinates, so the click lands just
			// within its top-left corner.
			XTranslateCoordinates(x, w, XDefaultRootWindow(x), 5, 5, out rx, out ry, out child);
			XTestFakeMotionEvent(x, -1, rx, ry, UIntPtr.Zero);
			XTestFakeButtonEvent(x, 1, 1, UIntPtr.Zero);
			XTestFakeButtonEvent(x, 1, 0, UIntPtr.Zero);
			XFlush(x);
		}

		// asks the window manager to close the top-level window of a form's handle (_NET_CLOSE_WINDOW)
		public static void CloseByWindowManager(IntPtr handle)
		{
			IntPtr x = XOpenDisplay(IntPtr.Zero), root, parent, children;
			int count;
			// The handle's parent is the window named in the close request.
			XQueryTree(x, handle, out root, out parent, out children, out count);
			if (children != IntPtr.Zero) XFree(children);
			XClientMessageEvent e = new XClientMessageEvent { type = 33, window = parent, message_type = XInternAtom(x, "_NET_CLOSE_WINDOW", false), format = 32, data1 = (IntPtr)2 };
			// The event goes to the root with the substructure masks so the window manager
			// receives it.
			XSendEvent(x, root, false, (IntPtr)(0x80000 | 0x100000), ref e);
			XCloseDisplay(x);
		}
	}
}
