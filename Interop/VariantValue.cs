namespace Interop {
	using System.CodeDom.Compiler;
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Represents a VARIANT.
	/// </summary>
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
	internal struct VariantValue
	{
		internal ValueUnion Payload;

		[UnscopedRef]
		internal ref VarType AsUnion => ref this.Payload.Header.VarType;

		[UnscopedRef]
		internal ref ushort AsUshortValue => ref this.Payload.Header.Reserved1;

		[UnscopedRef]
		internal ref ushort AsUshortValueB => ref this.Payload.Header.Reserved2;

		[UnscopedRef]
		internal ref ushort AsUshortValueLower => ref this.Payload.Header.Reserved3;

		[UnscopedRef]
		internal ref long AsLong => ref this.Payload.Header.Content.LongValue;

		[UnscopedRef]
		internal ref int AsInt => ref this.Payload.Header.Content.IntValue;

		[UnscopedRef]
		internal ref byte AsByte => ref this.Payload.Header.Content.ByteValue;

		[UnscopedRef]
		internal ref short AsShort => ref this.Payload.Header.Content.ShortValue;

		[UnscopedRef]
		internal ref float AsFloat => ref this.Payload.Header.Content.FloatValue;

		[UnscopedRef]
		internal ref double AsDouble => ref this.Payload.Header.Content.DoubleValue;

		[UnscopedRef]
		internal ref VariantBool AsUnionRefF => ref this.Payload.Header.Content.BoolValue;

		[UnscopedRef]
		internal ref VariantBool AsUnionRefLower => ref this.Payload.Header.Content.ObsoleteBoolValue;

		[UnscopedRef]
		internal ref int AsIntG => ref this.Payload.Header.Content.StatusCode;

		[UnscopedRef]
		internal ref global::ComStructs.NativeAa AsUnknownRef => ref this.Payload.Header.Content.CurrencyValue;

		[UnscopedRef]
		internal ref double AsDoubleH => ref this.Payload.Header.Content.DateValue;

		[UnscopedRef]
		internal ref BStrPointer AsPointerRef => ref this.Payload.Header.Content.BStrValue;

		[UnscopedRef]
		internal unsafe ref global::ComInterop.ComUnknown* AsUnknownPointer => ref this.Payload.Header.Content.UnknownValue;

		[UnscopedRef]
		internal unsafe ref global::ComInterop.DispatchProxy* AsDispatchPointer => ref this.Payload.Header.Content.DispatchValue;

		[UnscopedRef]
		internal unsafe ref global::Interop.Structs.TrailingArrayHeader* AsArrayPointer => ref this.Payload.Header.Content.ArrayValue;

		[UnscopedRef]
		internal unsafe ref byte* AsBytePointer => ref this.Payload.Header.Content.ByteReference;

		[UnscopedRef]
		internal unsafe ref short* AsShortPointer => ref this.Payload.Header.Content.ShortReference;

		[UnscopedRef]
		internal unsafe ref int* AsIntPointer => ref this.Payload.Header.Content.IntReference;

		[UnscopedRef]
		internal unsafe ref long* AsLongPointer => ref this.Payload.Header.Content.LongReference;

		[UnscopedRef]
		internal unsafe ref float* AsFloatPointer => ref this.Payload.Header.Content.FloatReference;

		[UnscopedRef]
		internal unsafe ref double* AsDoublePointer => ref this.Payload.Header.Content.DoubleReference;

		[UnscopedRef]
		internal unsafe ref VariantBool* AsBoolPointer => ref this.Payload.Header.Content.BoolReference;

		[UnscopedRef]
		internal unsafe ref VariantBool* AsBoolPointerAlt => ref this.Payload.Header.Content.ObsoleteBoolReference;

		[UnscopedRef]
		internal unsafe ref int* AsCodePointer => ref this.Payload.Header.Content.StatusCodeReference;

		[UnscopedRef]
		internal unsafe ref global::ComStructs.NativeAa* AsCurrencyPointer => ref this.Payload.Header.Content.CurrencyReference;

		[UnscopedRef]
		internal unsafe ref double* AsDatePointer => ref this.Payload.Header.Content.DateReference;

		[UnscopedRef]
		internal unsafe ref BStrPointer* AsBStrPointer => ref this.Payload.Header.Content.BStrReference;

		[UnscopedRef]
		internal unsafe ref global::ComInterop.ComUnknown** AsUnknownPointerRef => ref this.Payload.Header.Content.UnknownReference;

		[UnscopedRef]
		internal unsafe ref global::ComInterop.DispatchProxy** AsDispatchPointerRef => ref this.Payload.Header.Content.DispatchReference;

		[UnscopedRef]
		internal unsafe ref global::Interop.Structs.TrailingArrayHeader** AsArrayPointerRef => ref this.Payload.Header.Content.ArrayReference;

		[UnscopedRef]
		internal unsafe ref VariantValue* AsVariantPointer => ref this.Payload.Header.Content.VariantReference;

		[UnscopedRef]
		internal unsafe ref void* AsByRef => ref this.Payload.Header.Content.ByRef;

		[UnscopedRef]
		internal ref SByteValue AsChar => ref this.Payload.Header.Content.CharValue;

		[UnscopedRef]
		internal ref ushort AsUInt16 => ref this.Payload.Header.Content.UInt16Value;

		[UnscopedRef]
		internal ref uint AsUInt32 => ref this.Payload.Header.Content.UInt32Value;

		[UnscopedRef]
		internal ref ulong AsUInt64 => ref this.Payload.Header.Content.UInt64Value;

		[UnscopedRef]
		internal ref int AsInteger => ref this.Payload.Header.Content.IntegerValue;

		[UnscopedRef]
		internal ref uint AsUnsignedInteger => ref this.Payload.Header.Content.UnsignedIntegerValue;

		[UnscopedRef]
		internal unsafe ref DecimalLayout* AsDecimalPointer => ref this.Payload.Header.Content.DecimalReference;

		[UnscopedRef]
		internal ref AnsiStringBuffer AsAnsiString => ref this.Payload.Header.Content.AnsiStringValue;

		[UnscopedRef]
		internal unsafe ref ushort* AsUInt16Pointer => ref this.Payload.Header.Content.UInt16Reference;

		[UnscopedRef]
		internal unsafe ref uint* AsUInt32Pointer => ref this.Payload.Header.Content.UInt32Reference;

		[UnscopedRef]
		internal unsafe ref ulong* AsUInt64Pointer => ref this.Payload.Header.Content.UInt64Reference;

		[UnscopedRef]
		internal unsafe ref int* AsIntegerPointer => ref this.Payload.Header.Content.IntegerReference;

		[UnscopedRef]
		internal unsafe ref uint* AsUnsignedIntegerPointer => ref this.Payload.Header.Content.UnsignedIntegerReference;

		[UnscopedRef]
		internal unsafe ref void* AsRecord => ref this.Payload.Header.Content.Record.Data;

		[UnscopedRef]
		internal unsafe ref global::ComInterop.ChannelProxy* AsRecordInfo => ref this.Payload.Header.Content.Record.Info;

		[UnscopedRef]
		internal ref DecimalLayout AsDecimal => ref this.Payload.RawValue;

		[StructLayout(LayoutKind.Explicit)]
		[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
		internal struct ValueUnion
		{
			[FieldOffset(0)]
			internal VariantHeader Header;

			[FieldOffset(0)]
			internal DecimalLayout RawValue;

			[UnscopedRef]
			internal ref VarType AsUnion => ref this.Header.VarType;

			[UnscopedRef]
			internal ref ushort AsUshortValue => ref this.Header.Reserved1;

			[UnscopedRef]
			internal ref ushort AsUshortValueB => ref this.Header.Reserved2;

			[UnscopedRef]
			internal ref ushort AsUshortValueLower => ref this.Header.Reserved3;

			[UnscopedRef]
			internal ref long AsLong => ref this.Header.Content.LongValue;

			[UnscopedRef]
			internal ref int AsInt => ref this.Header.Content.IntValue;

			[UnscopedRef]
			internal ref byte AsByte => ref this.Header.Content.ByteValue;

			[UnscopedRef]
			internal ref short AsShort => ref this.Header.Content.ShortValue;

			[UnscopedRef]
			internal ref float AsFloat => ref this.Header.Content.FloatValue;

			[UnscopedRef]
			internal ref double AsDouble => ref this.Header.Content.DoubleValue;

			[UnscopedRef]
			internal ref VariantBool AsUnionRefF => ref this.Header.Content.BoolValue;

			[UnscopedRef]
			internal ref VariantBool AsUnionRefLower => ref this.Header.Content.ObsoleteBoolValue;

			[UnscopedRef]
			internal ref int AsIntG => ref this.Header.Content.StatusCode;

			[UnscopedRef]
			internal ref global::ComStructs.NativeAa AsUnknownRef => ref this.Header.Content.CurrencyValue;

			[UnscopedRef]
			internal ref double AsDoubleH => ref this.Header.Content.DateValue;

			[UnscopedRef]
			internal ref BStrPointer AsPointerRef => ref this.Header.Content.BStrValue;

			[UnscopedRef]
			internal unsafe ref global::ComInterop.ComUnknown* AsUnknownPointer => ref this.Header.Content.UnknownValue;

			[UnscopedRef]
			internal unsafe ref global::ComInterop.DispatchProxy* AsDispatchPointer => ref this.Header.Content.DispatchValue;

			[UnscopedRef]
			internal unsafe ref global::Interop.Structs.TrailingArrayHeader* AsArrayPointer => ref this.Header.Content.ArrayValue;

			[UnscopedRef]
			internal unsafe ref byte* AsBytePointer => ref this.Header.Content.ByteReference;

			[UnscopedRef]
			internal unsafe ref short* AsShortPointer => ref this.Header.Content.ShortReference;

			[UnscopedRef]
			internal unsafe ref int* AsIntPointer => ref this.Header.Content.IntReference;

			[UnscopedRef]
			internal unsafe ref long* AsLongPointer => ref this.Header.Content.LongReference;

			[UnscopedRef]
			internal unsafe ref float* AsFloatPointer => ref this.Header.Content.FloatReference;

			[UnscopedRef]
			internal unsafe ref double* AsDoublePointer => ref this.Header.Content.DoubleReference;

			[UnscopedRef]
			internal unsafe ref VariantBool* AsBoolPointer => ref this.Header.Content.BoolReference;

			[UnscopedRef]
			internal unsafe ref VariantBool* AsBoolPointerAlt => ref this.Header.Content.ObsoleteBoolReference;

			[UnscopedRef]
			internal unsafe ref int* AsCodePointer => ref this.Header.Content.StatusCodeReference;

			[UnscopedRef]
			internal unsafe ref global::ComStructs.NativeAa* AsCurrencyPointer => ref this.Header.Content.CurrencyReference;

			[UnscopedRef]
			internal unsafe ref double* AsDatePointer => ref this.Header.Content.DateReference;

			[UnscopedRef]
			internal unsafe ref BStrPointer* AsBStrPointer => ref this.Header.Content.BStrReference;

			[UnscopedRef]
			internal unsafe ref global::ComInterop.ComUnknown** AsUnknownPointerRef => ref this.Header.Content.UnknownReference;

			[UnscopedRef]
			internal unsafe ref global::ComInterop.DispatchProxy** AsDispatchPointerRef => ref this.Header.Content.DispatchReference;

			[UnscopedRef]
			internal unsafe ref global::Interop.Structs.TrailingArrayHeader** AsArrayPointerRef => ref this.Header.Content.ArrayReference;

			[UnscopedRef]
			internal unsafe ref VariantValue* AsVariantPointer => ref this.Header.Content.VariantReference;

			[UnscopedRef]
			internal unsafe ref void* AsByRef => ref this.Header.Content.ByRef;

			[UnscopedRef]
			internal ref SByteValue AsChar => ref this.Header.Content.CharValue;

			[UnscopedRef]
			internal ref ushort AsUInt16 => ref this.Header.Content.UInt16Value;

			[UnscopedRef]
			internal ref uint AsUInt32 => ref this.Header.Content.UInt32Value;

			[UnscopedRef]
			internal ref ulong AsUInt64 => ref this.Header.Content.UInt64Value;

			[UnscopedRef]
			internal ref int AsInteger => ref this.Header.Content.IntegerValue;

			[UnscopedRef]
			internal ref uint AsUnsignedInteger => ref this.Header.Content.UnsignedIntegerValue;

			[UnscopedRef]
			internal unsafe ref DecimalLayout* AsDecimalPointer => ref this.Header.Content.DecimalReference;

			[UnscopedRef]
			internal ref AnsiStringBuffer AsAnsiString => ref this.Header.Content.AnsiStringValue;

			[UnscopedRef]
			internal unsafe ref ushort* AsUInt16Pointer => ref this.Header.Content.UInt16Reference;

			[UnscopedRef]
			internal unsafe ref uint* AsUInt32Pointer => ref this.Header.Content.UInt32Reference;

			[UnscopedRef]
			internal unsafe ref ulong* AsUInt64Pointer => ref this.Header.Content.UInt64Reference;

			[UnscopedRef]
			internal unsafe ref int* AsIntegerPointer => ref this.Header.Content.IntegerReference;

			[UnscopedRef]
			internal unsafe ref uint* AsUnsignedIntegerPointer => ref this.Header.Content.UnsignedIntegerReference;

			[UnscopedRef]
			internal unsafe ref void* AsRecord => ref this.Header.Content.Record.Data;

			[UnscopedRef]
			internal unsafe ref global::ComInterop.ChannelProxy* AsRecordInfo => ref this.Header.Content.Record.Info;

			[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
			internal struct VariantHeader
			{
				internal VarType VarType;

				internal ushort Reserved1;

				internal ushort Reserved2;

				internal ushort Reserved3;

				internal VariantContent Content;

				[UnscopedRef]
				internal ref long AsLong => ref this.Content.LongValue;

				[UnscopedRef]
				internal ref int AsInt => ref this.Content.IntValue;

				[UnscopedRef]
				internal ref byte AsByte => ref this.Content.ByteValue;

				[UnscopedRef]
				internal ref short AsShort => ref this.Content.ShortValue;

				[UnscopedRef]
				internal ref float AsFloat => ref this.Content.FloatValue;

				[UnscopedRef]
				internal ref double AsDouble => ref this.Content.DoubleValue;

				[UnscopedRef]
				internal ref VariantBool AsUnionRefF => ref this.Content.BoolValue;

				[UnscopedRef]
				internal ref VariantBool AsUnionRefLower => ref this.Content.ObsoleteBoolValue;

				[UnscopedRef]
				internal ref int AsIntG => ref this.Content.StatusCode;

				[UnscopedRef]
				internal ref global::ComStructs.NativeAa AsUnknownRef => ref this.Content.CurrencyValue;

				[UnscopedRef]
				internal ref double AsDoubleH => ref this.Content.DateValue;

				[UnscopedRef]
				internal ref BStrPointer AsPointerRef => ref this.Content.BStrValue;

				[UnscopedRef]
				internal unsafe ref global::ComInterop.ComUnknown* AsUnknownPointer => ref this.Content.UnknownValue;

				[UnscopedRef]
				internal unsafe ref global::ComInterop.DispatchProxy* AsDispatchPointer => ref this.Content.DispatchValue;

				[UnscopedRef]
				internal unsafe ref global::Interop.Structs.TrailingArrayHeader* AsArrayPointer => ref this.Content.ArrayValue;

				[UnscopedRef]
				internal unsafe ref byte* AsBytePointer => ref this.Content.ByteReference;

				[UnscopedRef]
				internal unsafe ref short* AsShortPointer => ref this.Content.ShortReference;

				[UnscopedRef]
				internal unsafe ref int* AsIntPointer => ref this.Content.IntReference;

				[UnscopedRef]
				internal unsafe ref long* AsLongPointer => ref this.Content.LongReference;

				[UnscopedRef]
				internal unsafe ref float* AsFloatPointer => ref this.Content.FloatReference;

				[UnscopedRef]
				internal unsafe ref double* AsDoublePointer => ref this.Content.DoubleReference;

				[UnscopedRef]
				internal unsafe ref VariantBool* AsBoolPointer => ref this.Content.BoolReference;

				[UnscopedRef]
				internal unsafe ref VariantBool* AsBoolPointerAlt => ref this.Content.ObsoleteBoolReference;

				[UnscopedRef]
				internal unsafe ref int* AsCodePointer => ref this.Content.StatusCodeReference;

				[UnscopedRef]
				internal unsafe ref global::ComStructs.NativeAa* AsCurrencyPointer => ref this.Content.CurrencyReference;

				[UnscopedRef]
				internal unsafe ref double* AsDatePointer => ref this.Content.DateReference;

				[UnscopedRef]
				internal unsafe ref BStrPointer* AsBStrPointer => ref this.Content.BStrReference;

				[UnscopedRef]
				internal unsafe ref global::ComInterop.ComUnknown** AsUnknownPointerRef => ref this.Content.UnknownReference;

				[UnscopedRef]
				internal unsafe ref global::ComInterop.DispatchProxy** AsDispatchPointerRef => ref this.Content.DispatchReference;

				[UnscopedRef]
				internal unsafe ref global::Interop.Structs.TrailingArrayHeader** AsArrayPointerRef => ref this.Content.ArrayReference;

				[UnscopedRef]
				internal unsafe ref VariantValue* AsVariantPointer => ref this.Content.VariantReference;

				[UnscopedRef]
				internal unsafe ref void* AsByRef => ref this.Content.ByRef;

				[UnscopedRef]
				internal ref SByteValue AsChar => ref this.Content.CharValue;

				[UnscopedRef]
				internal ref ushort AsUInt16 => ref this.Content.UInt16Value;

				[UnscopedRef]
				internal ref uint AsUInt32 => ref this.Content.UInt32Value;

				[UnscopedRef]
				internal ref ulong AsUInt64 => ref this.Content.UInt64Value;

				[UnscopedRef]
				internal ref int AsInteger => ref this.Content.IntegerValue;

				[UnscopedRef]
				internal ref uint AsUnsignedInteger => ref this.Content.UnsignedIntegerValue;

				[UnscopedRef]
				internal unsafe ref DecimalLayout* AsDecimalPointer => ref this.Content.DecimalReference;

				[UnscopedRef]
				internal ref AnsiStringBuffer AsAnsiString => ref this.Content.AnsiStringValue;

				[UnscopedRef]
				internal unsafe ref ushort* AsUInt16Pointer => ref this.Content.UInt16Reference;

				[UnscopedRef]
				internal unsafe ref uint* AsUInt32Pointer => ref this.Content.UInt32Reference;

				[UnscopedRef]
				internal unsafe ref ulong* AsUInt64Pointer => ref this.Content.UInt64Reference;

				[UnscopedRef]
				internal unsafe ref int* AsIntegerPointer => ref this.Content.IntegerReference;

				[UnscopedRef]
				internal unsafe ref uint* AsUnsignedIntegerPointer => ref this.Content.UnsignedIntegerReference;

				[UnscopedRef]
				internal unsafe ref void* AsRecord => ref this.Content.Record.Data;

				[UnscopedRef]
				internal unsafe ref global::ComInterop.ChannelProxy* AsRecordInfo => ref this.Content.Record.Info;

				[StructLayout(LayoutKind.Explicit)]
				[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
				internal struct VariantContent
				{
					[FieldOffset(0)]
					internal long LongValue;

					[FieldOffset(0)]
					internal int IntValue;

					[FieldOffset(0)]
					internal byte ByteValue;

					[FieldOffset(0)]
					internal short ShortValue;

					[FieldOffset(0)]
					internal float FloatValue;

					[FieldOffset(0)]
					internal double DoubleValue;

					[FieldOffset(0)]
					internal VariantBool BoolValue;

					[FieldOffset(0)]
					internal VariantBool ObsoleteBoolValue;

					[FieldOffset(0)]
					internal int StatusCode;

					[FieldOffset(0)]
					internal global::ComStructs.NativeAa CurrencyValue;

					[FieldOffset(0)]
					internal double DateValue;

					[FieldOffset(0)]
					internal BStrPointer BStrValue;

					[FieldOffset(0)]
					internal unsafe global::ComInterop.ComUnknown* UnknownValue;

					[FieldOffset(0)]
					internal unsafe global::ComInterop.DispatchProxy* DispatchValue;

					[FieldOffset(0)]
					internal unsafe global::Interop.Structs.TrailingArrayHeader* ArrayValue;

					[FieldOffset(0)]
					internal unsafe byte* ByteReference;

					[FieldOffset(0)]
					internal unsafe short* ShortReference;

					[FieldOffset(0)]
					internal unsafe int* IntReference;

					[FieldOffset(0)]
					internal unsafe long* LongReference;

					[FieldOffset(0)]
					internal unsafe float* FloatReference;

					[FieldOffset(0)]
					internal unsafe double* DoubleReference;

					[FieldOffset(0)]
					internal unsafe VariantBool* BoolReference;

					[FieldOffset(0)]
					internal unsafe VariantBool* ObsoleteBoolReference;

					[FieldOffset(0)]
					internal unsafe int* StatusCodeReference;

					[FieldOffset(0)]
					internal unsafe global::ComStructs.NativeAa* CurrencyReference;

					[FieldOffset(0)]
					internal unsafe double* DateReference;

					[FieldOffset(0)]
					internal unsafe BStrPointer* BStrReference;

					[FieldOffset(0)]
					internal unsafe global::ComInterop.ComUnknown** UnknownReference;

					[FieldOffset(0)]
					internal unsafe global::ComInterop.DispatchProxy** DispatchReference;

					[FieldOffset(0)]
					internal unsafe global::Interop.Structs.TrailingArrayHeader** ArrayReference;

					[FieldOffset(0)]
					internal unsafe VariantValue* VariantReference;

					[FieldOffset(0)]
					internal unsafe void* ByRef;

					[FieldOffset(0)]
					internal SByteValue CharValue;

					[FieldOffset(0)]
					internal ushort UInt16Value;

					[FieldOffset(0)]
					internal uint UInt32Value;

					[FieldOffset(0)]
					internal ulong UInt64Value;

					[FieldOffset(0)]
					internal int IntegerValue;

					[FieldOffset(0)]
					internal uint UnsignedIntegerValue;

					[FieldOffset(0)]
					internal unsafe DecimalLayout* DecimalReference;

					[FieldOffset(0)]
					internal AnsiStringBuffer AnsiStringValue;

					[FieldOffset(0)]
					internal unsafe ushort* UInt16Reference;

					[FieldOffset(0)]
					internal unsafe uint* UInt32Reference;

					[FieldOffset(0)]
					internal unsafe ulong* UInt64Reference;

					[FieldOffset(0)]
					internal unsafe int* IntegerReference;

					[FieldOffset(0)]
					internal unsafe uint* UnsignedIntegerReference;

					[FieldOffset(0)]
					internal PointerPair Record;

					[UnscopedRef]
					internal unsafe ref void* RecordData => ref this.Record.Data;

					[UnscopedRef]
					internal unsafe ref global::ComInterop.ChannelProxy* RecordInfo => ref this.Record.Info;

					[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
					internal struct PointerPair
					{
						internal unsafe void* Data;

						internal unsafe global::ComInterop.ChannelProxy* Info;
					}
				}
			}
		}
	}
}
