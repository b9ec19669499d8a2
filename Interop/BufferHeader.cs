namespace Interop {
	using System;
	using System.CodeDom.Compiler;
	using System.Runtime.InteropServices;

	[StructLayout(LayoutKind.Sequential)]
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
	internal struct BufferHeader {
		internal global::Interop.Structs.RefUnion Data;

		internal ushort Count;

		internal FixedBuffer<global::Interop.Structs.ArrayElement> Items;

		internal static unsafe int GetSize(int count)
		{
			int num = sizeof(global::Interop.BufferHeader);
			if (count > 1)
			{
				num += checked((count - 1) * sizeof(global::Interop.Structs.ArrayElement));
			}
			else if (count < 0)
			{
				throw new ArgumentOutOfRangeException();
			}
			return num;
		}

	}
}
