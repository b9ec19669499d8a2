namespace Interop {
	using System;
	using System.CodeDom.Compiler;
	using System.Runtime.InteropServices;

	[StructLayout(LayoutKind.Sequential)]
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
	internal struct BufferHeader {
		internal global::ComStructs.ComPointerUnion Data;

		internal ushort Count;

		internal FixedBuffer<global::ComStructs.LayoutPair> Items;

		internal static unsafe int GetSize(int count)
		{
			int num = sizeof(global::Interop.BufferHeader);
			if (count > 1)
			{
				num += checked((count - 1) * sizeof(global::ComStructs.LayoutPair));
			}
			else if (count < 0)
			{
				throw new ArgumentOutOfRangeException();
			}
			return num;
		}

	}
}
