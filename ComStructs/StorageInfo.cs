namespace ComStructs {
	using System.CodeDom.Compiler;
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.InteropServices;

	[StructLayout(LayoutKind.Sequential)]
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
	internal struct StorageInfo {
		internal global::Interop.Structs.RefUnion Header;

		internal StorageInfo.PayloadUnion Payload;

		[UnscopedRef]
		internal ref System.Runtime.InteropServices.ComTypes.IDLDESC AsHandle => ref this.Payload.Handle;

		[UnscopedRef]
		internal ref System.Runtime.InteropServices.ComTypes.PARAMDESC AsRecord => ref this.Payload.Record;

		[StructLayout(LayoutKind.Explicit)]
		[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
		internal struct PayloadUnion {
			[FieldOffset(0)]
			internal System.Runtime.InteropServices.ComTypes.IDLDESC Handle;

			[FieldOffset(0)]
			internal System.Runtime.InteropServices.ComTypes.PARAMDESC Record;
		}

	}
}
