namespace ComStructs {
	using System.CodeDom.Compiler;
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.InteropServices;

	[StructLayout(LayoutKind.Explicit)]
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
	internal struct NativeAa {
		[FieldOffset(0)]
		internal NativeAa.Halves Parts;

		[FieldOffset(0)]
		internal long Value;

		/// <summary>
		/// Low 32 bits of the value.
		/// </summary>
		[UnscopedRef]
		internal ref uint Low => ref this.Parts.Low;

		/// <summary>
		/// High 32 bits of the value.
		/// </summary>
		[UnscopedRef]
		internal ref int High => ref this.Parts.High;

		[StructLayout(LayoutKind.Sequential)]
		[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
		internal struct Halves {
			internal uint Low;

			internal int High;
		}

	}
}
