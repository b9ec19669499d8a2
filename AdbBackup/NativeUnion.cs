using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ComInterop;
using ComStructs;
using Interop;

namespace AdbBackup
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    internal struct NativeUnion
    {
        internal NativeRecord Record;

        [UnscopedRef]
        internal ref VarType AsUStruct => ref this.Record.Body.UStructField;

        [UnscopedRef]
        internal ref ushort AsUShort1 => ref this.Record.Body.ShortFieldA;

        [UnscopedRef]
        internal ref ushort AsUShort2 => ref this.Record.Body.ShortFieldB;

        [UnscopedRef]
        internal ref ushort AsUShort3 => ref this.Record.Body.ShortFieldC;

        [UnscopedRef]
        internal ref SByteValue AsQStruct => ref this.Record.Body.Payload.QStructField;

        [UnscopedRef]
        internal ref byte AsByte => ref this.Record.Body.Payload.ByteField;

        [UnscopedRef]
        internal ref short AsShort => ref this.Record.Body.Payload.ShortField;

        [UnscopedRef]
        internal ref ushort AsUShort4 => ref this.Record.Body.Payload.UShortField;

        [UnscopedRef]
        internal ref int AsInt => ref this.Record.Body.Payload.IntField;

        [UnscopedRef]
        internal ref uint AsUInt => ref this.Record.Body.Payload.UIntField;

        [UnscopedRef]
        internal ref int AsInt2 => ref this.Record.Body.Payload.IntFieldB;

        [UnscopedRef]
        internal ref uint AsUInt2 => ref this.Record.Body.Payload.UIntFieldB;

        [UnscopedRef]
        internal ref long AsLong => ref this.Record.Body.Payload.LongField;

        [UnscopedRef]
        internal ref ulong AsULong => ref this.Record.Body.Payload.ULongField;

        [UnscopedRef]
        internal ref float AsFloat => ref this.Record.Body.Payload.FloatField;

        [UnscopedRef]
        internal ref double AsDouble => ref this.Record.Body.Payload.DoubleField;

        [UnscopedRef]
        internal ref VariantBool AsUStructB => ref this.Record.Body.Payload.UStructField;

        [UnscopedRef]
        internal ref VariantBool AsUStructC => ref this.Record.Body.Payload.UStructFieldB;

        [UnscopedRef]
        internal ref int AsInt3 => ref this.Record.Body.Payload.IntFieldC;

        [UnscopedRef]
        internal ref NativeAa AsAStruct => ref this.Record.Body.Payload.AStructField;

        [UnscopedRef]
        internal ref double AsDouble2 => ref this.Record.Body.Payload.DoubleFieldB;

        [UnscopedRef]
        internal ref FILETIME AsFileTime => ref this.Record.Body.Payload.FileTimeField;

        [UnscopedRef]
        internal unsafe ref Guid* AsGuidPointer => ref this.Record.Body.Payload.GuidPointerField;

        [UnscopedRef]
        internal unsafe ref NativeSizeRecord* AsAPointer => ref this.Record.Body.Payload.APointerField;

        [UnscopedRef]
        internal ref BStrPointer AsPStruct => ref this.Record.Body.Payload.PStructField;

        [UnscopedRef]
        internal ref BufferRef AsPStructB => ref this.Record.Body.Payload.PStructFieldB;

        [UnscopedRef]
        internal ref NativeBufferInfo AsYStruct => ref this.Record.Body.Payload.YStructField;

        [UnscopedRef]
        internal ref AnsiStringBuffer AsTStruct => ref this.Record.Body.Payload.TStructField;

        [UnscopedRef]
        internal ref WideStringBuffer AsTStructB => ref this.Record.Body.Payload.TStructFieldB;

        [UnscopedRef]
        internal unsafe ref ComUnknown* AsXPointer => ref this.Record.Body.Payload.XPointerField;

        [UnscopedRef]
        internal unsafe ref DispatchProxy* AsUPointer => ref this.Record.Body.Payload.UPointerField;

        [UnscopedRef]
        internal unsafe ref global::App.Sta.ComStream* AsVPointer => ref this.Record.Body.Payload.VPointerField;

        [UnscopedRef]
        internal unsafe ref global::App.Sta.ComStorage* AsZPointer => ref this.Record.Body.Payload.ZPointerField;

        [UnscopedRef]
        internal unsafe ref DeviceIdentity* AsCPointer => ref this.Record.Body.Payload.CPointerField;

        [UnscopedRef]
        internal unsafe ref global::Interop.Structs.TrailingArrayHeader* AsIPointer => ref this.Record.Body.Payload.IPointerField;

        [UnscopedRef]
        internal ref ResultBlock AsRStruct => ref this.Record.Body.Payload.RStructField;

        [UnscopedRef]
        internal ref ByteRef AsYStructB => ref this.Record.Body.Payload.YStructFieldB;

        [UnscopedRef]
        internal ref ShortRef AsVStruct => ref this.Record.Body.Payload.VStructField;

        [UnscopedRef]
        internal ref UShortRef AsZStruct => ref this.Record.Body.Payload.ZStructField;

        [UnscopedRef]
        internal ref IntRef AsWStruct => ref this.Record.Body.Payload.WStructField;

        [UnscopedRef]
        internal ref DiskEntryRecord AsAStructB => ref this.Record.Body.Payload.AStructFieldB;

        [UnscopedRef]
        internal ref LongRef AsVStructB => ref this.Record.Body.Payload.VStructFieldB;

        [UnscopedRef]
        internal ref ULongRef AsZStructB => ref this.Record.Body.Payload.ZStructFieldB;

        [UnscopedRef]
        internal ref FloatRef AsUStructD => ref this.Record.Body.Payload.UStructFieldC;

        [UnscopedRef]
        internal ref DoubleHolder AsTStructC => ref this.Record.Body.Payload.TStructFieldC;

        [UnscopedRef]
        internal ref TimeRef AsPStructC => ref this.Record.Body.Payload.PStructFieldC;

        [UnscopedRef]
        internal ref IntBlock AsYStructC => ref this.Record.Body.Payload.YStructFieldC;

        [UnscopedRef]
        internal ref NestedRef AsSStruct => ref this.Record.Body.Payload.SStructField;

        [UnscopedRef]
        internal ref DoubleRef AsTStructD => ref this.Record.Body.Payload.TStructFieldD;

        [UnscopedRef]
        internal ref FileTimeRef AsUStructE => ref this.Record.Body.Payload.UStructFieldD;

        [UnscopedRef]
        internal ref GuidRef AsSStructB => ref this.Record.Body.Payload.SStructFieldB;

        [UnscopedRef]
        internal ref AliasRef AsRStructB => ref this.Record.Body.Payload.RStructFieldB;

        [UnscopedRef]
        internal ref ArrayRef AsQStructB => ref this.Record.Body.Payload.QStructFieldB;

        [UnscopedRef]
        internal ref PointerListRef AsQStructC => ref this.Record.Body.Payload.QStructFieldC;

        [UnscopedRef]
        internal ref ResultRef AsWStructB => ref this.Record.Body.Payload.WStructFieldB;

        [UnscopedRef]
        internal ref StructRef AsXStruct => ref this.Record.Body.Payload.XStructField;

        [UnscopedRef]
        internal ref FlagRef AsXStructB => ref this.Record.Body.Payload.XStructFieldB;

        [UnscopedRef]
        internal ref AnsiStringBuffer AsTStructE => ref this.Record.Body.Payload.TStructFieldE;

        [UnscopedRef]
        internal unsafe ref byte* AsBytePointer => ref this.Record.Body.Payload.BytePointerField;

        [UnscopedRef]
        internal unsafe ref short* AsShortPointer => ref this.Record.Body.Payload.ShortPointerField;

        [UnscopedRef]
        internal unsafe ref ushort* AsUShortPointer => ref this.Record.Body.Payload.UShortPointerField;

        [UnscopedRef]
        internal unsafe ref int* AsIntPointer => ref this.Record.Body.Payload.IntPointerField;

        [UnscopedRef]
        internal unsafe ref uint* AsUIntPointer => ref this.Record.Body.Payload.UIntPointerField;

        [UnscopedRef]
        internal unsafe ref int* AsIntPointer2 => ref this.Record.Body.Payload.IntPointerFieldB;

        [UnscopedRef]
        internal unsafe ref uint* AsUIntPointer2 => ref this.Record.Body.Payload.UIntPointerFieldB;

        [UnscopedRef]
        internal unsafe ref float* AsFloatPointer => ref this.Record.Body.Payload.FloatPointerField;

        [UnscopedRef]
        internal unsafe ref double* AsDoublePointer => ref this.Record.Body.Payload.DoublePointerField;

        [UnscopedRef]
        internal unsafe ref VariantBool* AsUStructPointer => ref this.Record.Body.Payload.UStructPointerField;

        [UnscopedRef]
        internal unsafe ref DecimalLayout* AsQStructPointer => ref this.Record.Body.Payload.QStructPointerField;

        [UnscopedRef]
        internal unsafe ref int* AsIntPointer3 => ref this.Record.Body.Payload.IntPointerFieldC;

        [UnscopedRef]
        internal unsafe ref NativeAa* AsAStructPointer => ref this.Record.Body.Payload.AStructPointerField;

        [UnscopedRef]
        internal unsafe ref double* AsDoublePointer2 => ref this.Record.Body.Payload.DoublePointerFieldB;

        [UnscopedRef]
        internal unsafe ref BStrPointer* AsPStructPointer => ref this.Record.Body.Payload.PStructPointerField;

        [UnscopedRef]
        internal unsafe ref ComUnknown** AsXPointerPointer => ref this.Record.Body.Payload.XPointerPointerField;

        [UnscopedRef]
        internal unsafe ref DispatchProxy** AsUPointerPointer => ref this.Record.Body.Payload.UPointerPointerField;

        [UnscopedRef]
        internal unsafe ref global::Interop.Structs.TrailingArrayHeader** AsIPointerPointer => ref this.Record.Body.Payload.IPointerPointerField;

        [UnscopedRef]
        internal unsafe ref NativeUnion* AsRecordPointer => ref this.Record.Body.Payload.RecordPointerField;

        [UnscopedRef]
        internal ref DecimalLayout AsQStructD => ref this.Record.QView;

        [StructLayout(LayoutKind.Explicit)]
        [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
        internal struct NativeRecord
        {
            [FieldOffset(0)]
            internal NativeRecordBody Body;

            [FieldOffset(0)]
            internal DecimalLayout QView;

            [UnscopedRef]
            internal ref VarType AsUStruct => ref this.Body.UStructField;

            [UnscopedRef]
            internal ref ushort AsUShort1 => ref this.Body.ShortFieldA;

            [UnscopedRef]
            internal ref ushort AsUShort2 => ref this.Body.ShortFieldB;

            [UnscopedRef]
            internal ref ushort AsUShort3 => ref this.Body.ShortFieldC;

            [UnscopedRef]
            internal ref SByteValue AsQStruct => ref this.Body.Payload.QStructField;

            [UnscopedRef]
            internal ref byte AsByte => ref this.Body.Payload.ByteField;

            [UnscopedRef]
            internal ref short AsShort => ref this.Body.Payload.ShortField;

            [UnscopedRef]
            internal ref ushort AsUShort4 => ref this.Body.Payload.UShortField;

            [UnscopedRef]
            internal ref int AsInt => ref this.Body.Payload.IntField;

            [UnscopedRef]
            internal ref uint AsUInt => ref this.Body.Payload.UIntField;

            [UnscopedRef]
            internal ref int AsInt2 => ref this.Body.Payload.IntFieldB;

            [UnscopedRef]
            internal ref uint AsUInt2 => ref this.Body.Payload.UIntFieldB;

            [UnscopedRef]
            internal ref long AsLong => ref this.Body.Payload.LongField;

            [UnscopedRef]
            internal ref ulong AsULong => ref this.Body.Payload.ULongField;

            [UnscopedRef]
            internal ref float AsFloat => ref this.Body.Payload.FloatField;

            [UnscopedRef]
            internal ref double AsDouble => ref this.Body.Payload.DoubleField;

            [UnscopedRef]
            internal ref VariantBool AsUStructB => ref this.Body.Payload.UStructField;

            [UnscopedRef]
            internal ref VariantBool AsUStructC => ref this.Body.Payload.UStructFieldB;

            [UnscopedRef]
            internal ref int AsInt3 => ref this.Body.Payload.IntFieldC;

            [UnscopedRef]
            internal ref NativeAa AsAStruct => ref this.Body.Payload.AStructField;

            [UnscopedRef]
            internal ref double AsDouble2 => ref this.Body.Payload.DoubleFieldB;

            [UnscopedRef]
            internal ref FILETIME AsFileTime => ref this.Body.Payload.FileTimeField;

            [UnscopedRef]
            internal unsafe ref Guid* AsGuidPointer => ref this.Body.Payload.GuidPointerField;

            [UnscopedRef]
            internal unsafe ref NativeSizeRecord* AsAPointer => ref this.Body.Payload.APointerField;

            [UnscopedRef]
            internal ref BStrPointer AsPStruct => ref this.Body.Payload.PStructField;

            [UnscopedRef]
            internal ref BufferRef AsPStructB => ref this.Body.Payload.PStructFieldB;

            [UnscopedRef]
            internal ref NativeBufferInfo AsYStruct => ref this.Body.Payload.YStructField;

            [UnscopedRef]
            internal ref AnsiStringBuffer AsTStruct => ref this.Body.Payload.TStructField;

            [UnscopedRef]
            internal ref WideStringBuffer AsTStructB => ref this.Body.Payload.TStructFieldB;

            [UnscopedRef]
            internal unsafe ref ComUnknown* AsXPointer => ref this.Body.Payload.XPointerField;

            [UnscopedRef]
            internal unsafe ref DispatchProxy* AsUPointer => ref this.Body.Payload.UPointerField;

            [UnscopedRef]
            internal unsafe ref global::App.Sta.ComStream* AsVPointer => ref this.Body.Payload.VPointerField;

            [UnscopedRef]
            internal unsafe ref global::App.Sta.ComStorage* AsZPointer => ref this.Body.Payload.ZPointerField;

            [UnscopedRef]
            internal unsafe ref DeviceIdentity* AsCPointer => ref this.Body.Payload.CPointerField;

            [UnscopedRef]
            internal unsafe ref global::Interop.Structs.TrailingArrayHeader* AsIPointer => ref this.Body.Payload.IPointerField;

            [UnscopedRef]
            internal ref ResultBlock AsRStruct => ref this.Body.Payload.RStructField;

            [UnscopedRef]
            internal ref ByteRef AsYStructB => ref this.Body.Payload.YStructFieldB;

            [UnscopedRef]
            internal ref ShortRef AsVStruct => ref this.Body.Payload.VStructField;

            [UnscopedRef]
            internal ref UShortRef AsZStruct => ref this.Body.Payload.ZStructField;

            [UnscopedRef]
            internal ref IntRef AsWStruct => ref this.Body.Payload.WStructField;

            [UnscopedRef]
            internal ref DiskEntryRecord AsAStructB => ref this.Body.Payload.AStructFieldB;

            [UnscopedRef]
            internal ref LongRef AsVStructB => ref this.Body.Payload.VStructFieldB;

            [UnscopedRef]
            internal ref ULongRef AsZStructB => ref this.Body.Payload.ZStructFieldB;

            [UnscopedRef]
            internal ref FloatRef AsUStructD => ref this.Body.Payload.UStructFieldC;

            [UnscopedRef]
            internal ref DoubleHolder AsTStructC => ref this.Body.Payload.TStructFieldC;

            [UnscopedRef]
            internal ref TimeRef AsPStructC => ref this.Body.Payload.PStructFieldC;

            [UnscopedRef]
            internal ref IntBlock AsYStructC => ref this.Body.Payload.YStructFieldC;

            [UnscopedRef]
            internal ref NestedRef AsSStruct => ref this.Body.Payload.SStructField;

            [UnscopedRef]
            internal ref DoubleRef AsTStructD => ref this.Body.Payload.TStructFieldD;

            [UnscopedRef]
            internal ref FileTimeRef AsUStructE => ref this.Body.Payload.UStructFieldD;

            [UnscopedRef]
            internal ref GuidRef AsSStructB => ref this.Body.Payload.SStructFieldB;

            [UnscopedRef]
            internal ref AliasRef AsRStructB => ref this.Body.Payload.RStructFieldB;

            [UnscopedRef]
            internal ref ArrayRef AsQStructB => ref this.Body.Payload.QStructFieldB;

            [UnscopedRef]
            internal ref PointerListRef AsQStructC => ref this.Body.Payload.QStructFieldC;

            [UnscopedRef]
            internal ref ResultRef AsWStructB => ref this.Body.Payload.WStructFieldB;

            [UnscopedRef]
            internal ref StructRef AsXStruct => ref this.Body.Payload.XStructField;

            [UnscopedRef]
            internal ref FlagRef AsXStructB => ref this.Body.Payload.XStructFieldB;

            [UnscopedRef]
            internal ref AnsiStringBuffer AsTStructE => ref this.Body.Payload.TStructFieldE;

            [UnscopedRef]
            internal unsafe ref byte* AsBytePointer => ref this.Body.Payload.BytePointerField;

            [UnscopedRef]
            internal unsafe ref short* AsShortPointer => ref this.Body.Payload.ShortPointerField;

            [UnscopedRef]
            internal unsafe ref ushort* AsUShortPointer => ref this.Body.Payload.UShortPointerField;

            [UnscopedRef]
            internal unsafe ref int* AsIntPointer => ref this.Body.Payload.IntPointerField;

            [UnscopedRef]
            internal unsafe ref uint* AsUIntPointer => ref this.Body.Payload.UIntPointerField;

            [UnscopedRef]
            internal unsafe ref int* AsIntPointer2 => ref this.Body.Payload.IntPointerFieldB;

            [UnscopedRef]
            internal unsafe ref uint* AsUIntPointer2 => ref this.Body.Payload.UIntPointerFieldB;

            [UnscopedRef]
            internal unsafe ref float* AsFloatPointer => ref this.Body.Payload.FloatPointerField;

            [UnscopedRef]
            internal unsafe ref double* AsDoublePointer => ref this.Body.Payload.DoublePointerField;

            [UnscopedRef]
            internal unsafe ref VariantBool* AsUStructPointer => ref this.Body.Payload.UStructPointerField;

            [UnscopedRef]
            internal unsafe ref DecimalLayout* AsQStructPointer => ref this.Body.Payload.QStructPointerField;

            [UnscopedRef]
            internal unsafe ref int* AsIntPointer3 => ref this.Body.Payload.IntPointerFieldC;

            [UnscopedRef]
            internal unsafe ref NativeAa* AsAStructPointer => ref this.Body.Payload.AStructPointerField;

            [UnscopedRef]
            internal unsafe ref double* AsDoublePointer2 => ref this.Body.Payload.DoublePointerFieldB;

            [UnscopedRef]
            internal unsafe ref BStrPointer* AsPStructPointer => ref this.Body.Payload.PStructPointerField;

            [UnscopedRef]
            internal unsafe ref ComUnknown** AsXPointerPointer => ref this.Body.Payload.XPointerPointerField;

            [UnscopedRef]
            internal unsafe ref DispatchProxy** AsUPointerPointer => ref this.Body.Payload.UPointerPointerField;

            [UnscopedRef]
            internal unsafe ref global::Interop.Structs.TrailingArrayHeader** AsIPointerPointer => ref this.Body.Payload.IPointerPointerField;

            [UnscopedRef]
            internal unsafe ref NativeUnion* AsRecordPointer => ref this.Body.Payload.RecordPointerField;

            [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
            internal struct NativeRecordBody
            {
                internal VarType UStructField;

                internal ushort ShortFieldA;

                internal ushort ShortFieldB;

                internal ushort ShortFieldC;

                internal NativeRecordFields Payload;

                [UnscopedRef]
                internal ref SByteValue AsQStruct => ref this.Payload.QStructField;

                [UnscopedRef]
                internal ref byte AsByte => ref this.Payload.ByteField;

                [UnscopedRef]
                internal ref short AsShort => ref this.Payload.ShortField;

                [UnscopedRef]
                internal ref ushort AsUShort => ref this.Payload.UShortField;

                [UnscopedRef]
                internal ref int AsInt => ref this.Payload.IntField;

                [UnscopedRef]
                internal ref uint AsUInt => ref this.Payload.UIntField;

                [UnscopedRef]
                internal ref int AsInt2 => ref this.Payload.IntFieldB;

                [UnscopedRef]
                internal ref uint AsUInt2 => ref this.Payload.UIntFieldB;

                [UnscopedRef]
                internal ref long AsLong => ref this.Payload.LongField;

                [UnscopedRef]
                internal ref ulong AsULong => ref this.Payload.ULongField;

                [UnscopedRef]
                internal ref float AsFloat => ref this.Payload.FloatField;

                [UnscopedRef]
                internal ref double AsDouble => ref this.Payload.DoubleField;

                [UnscopedRef]
                internal ref VariantBool AsUStructB => ref this.Payload.UStructField;

                [UnscopedRef]
                internal ref VariantBool AsUStructC => ref this.Payload.UStructFieldB;

                [UnscopedRef]
                internal ref int AsInt3 => ref this.Payload.IntFieldC;

                [UnscopedRef]
                internal ref NativeAa AsAStruct => ref this.Payload.AStructField;

                [UnscopedRef]
                internal ref double AsDouble2 => ref this.Payload.DoubleFieldB;

                [UnscopedRef]
                internal ref FILETIME AsFileTime => ref this.Payload.FileTimeField;

                [UnscopedRef]
                internal unsafe ref Guid* AsGuidPointer => ref this.Payload.GuidPointerField;

                [UnscopedRef]
                internal unsafe ref NativeSizeRecord* AsAPointer => ref this.Payload.APointerField;

                [UnscopedRef]
                internal ref BStrPointer AsPStruct => ref this.Payload.PStructField;

                [UnscopedRef]
                internal ref BufferRef AsPStructB => ref this.Payload.PStructFieldB;

                [UnscopedRef]
                internal ref NativeBufferInfo AsYStruct => ref this.Payload.YStructField;

                [UnscopedRef]
                internal ref AnsiStringBuffer AsTStruct => ref this.Payload.TStructField;

                [UnscopedRef]
                internal ref WideStringBuffer AsTStructB => ref this.Payload.TStructFieldB;

                [UnscopedRef]
                internal unsafe ref ComUnknown* AsXPointer => ref this.Payload.XPointerField;

                [UnscopedRef]
                internal unsafe ref DispatchProxy* AsUPointer => ref this.Payload.UPointerField;

                [UnscopedRef]
                internal unsafe ref global::App.Sta.ComStream* AsVPointer => ref this.Payload.VPointerField;

                [UnscopedRef]
                internal unsafe ref global::App.Sta.ComStorage* AsZPointer => ref this.Payload.ZPointerField;

                [UnscopedRef]
                internal unsafe ref DeviceIdentity* AsCPointer => ref this.Payload.CPointerField;

                [UnscopedRef]
                internal unsafe ref global::Interop.Structs.TrailingArrayHeader* AsIPointer => ref this.Payload.IPointerField;

                [UnscopedRef]
                internal ref ResultBlock AsRStruct => ref this.Payload.RStructField;

                [UnscopedRef]
                internal ref ByteRef AsYStructB => ref this.Payload.YStructFieldB;

                [UnscopedRef]
                internal ref ShortRef AsVStruct => ref this.Payload.VStructField;

                [UnscopedRef]
                internal ref UShortRef AsZStruct => ref this.Payload.ZStructField;

                [UnscopedRef]
                internal ref IntRef AsWStruct => ref this.Payload.WStructField;

                [UnscopedRef]
                internal ref DiskEntryRecord AsAStructB => ref this.Payload.AStructFieldB;

                [UnscopedRef]
                internal ref LongRef AsVStructB => ref this.Payload.VStructFieldB;

                [UnscopedRef]
                internal ref ULongRef AsZStructB => ref this.Payload.ZStructFieldB;

                [UnscopedRef]
                internal ref FloatRef AsUStructD => ref this.Payload.UStructFieldC;

                [UnscopedRef]
                internal ref DoubleHolder AsTStructC => ref this.Payload.TStructFieldC;

                [UnscopedRef]
                internal ref TimeRef AsPStructC => ref this.Payload.PStructFieldC;

                [UnscopedRef]
                internal ref IntBlock AsYStructC => ref this.Payload.YStructFieldC;

                [UnscopedRef]
                internal ref NestedRef AsSStruct => ref this.Payload.SStructField;

                [UnscopedRef]
                internal ref DoubleRef AsTStructD => ref this.Payload.TStructFieldD;

                [UnscopedRef]
                internal ref FileTimeRef AsUStructE => ref this.Payload.UStructFieldD;

                [UnscopedRef]
                internal ref GuidRef AsSStructB => ref this.Payload.SStructFieldB;

                [UnscopedRef]
                internal ref AliasRef AsRStructB => ref this.Payload.RStructFieldB;

                [UnscopedRef]
                internal ref ArrayRef AsQStructB => ref this.Payload.QStructFieldB;

                [UnscopedRef]
                internal ref PointerListRef AsQStructC => ref this.Payload.QStructFieldC;

                [UnscopedRef]
                internal ref ResultRef AsWStructB => ref this.Payload.WStructFieldB;

                [UnscopedRef]
                internal ref StructRef AsXStruct => ref this.Payload.XStructField;

                [UnscopedRef]
                internal ref FlagRef AsXStructB => ref this.Payload.XStructFieldB;

                [UnscopedRef]
                internal ref AnsiStringBuffer AsTStructE => ref this.Payload.TStructFieldE;

                [UnscopedRef]
                internal unsafe ref byte* AsBytePointer => ref this.Payload.BytePointerField;

                [UnscopedRef]
                internal unsafe ref short* AsShortPointer => ref this.Payload.ShortPointerField;

                [UnscopedRef]
                internal unsafe ref ushort* AsUShortPointer => ref this.Payload.UShortPointerField;

                [UnscopedRef]
                internal unsafe ref int* AsIntPointer => ref this.Payload.IntPointerField;

                [UnscopedRef]
                internal unsafe ref uint* AsUIntPointer => ref this.Payload.UIntPointerField;

                [UnscopedRef]
                internal unsafe ref int* AsIntPointer2 => ref this.Payload.IntPointerFieldB;

                [UnscopedRef]
                internal unsafe ref uint* AsUIntPointer2 => ref this.Payload.UIntPointerFieldB;

                [UnscopedRef]
                internal unsafe ref float* AsFloatPointer => ref this.Payload.FloatPointerField;

                [UnscopedRef]
                internal unsafe ref double* AsDoublePointer => ref this.Payload.DoublePointerField;

                [UnscopedRef]
                internal unsafe ref VariantBool* AsUStructPointer => ref this.Payload.UStructPointerField;

                [UnscopedRef]
                internal unsafe ref DecimalLayout* AsQStructPointer => ref this.Payload.QStructPointerField;

                [UnscopedRef]
                internal unsafe ref int* AsIntPointer3 => ref this.Payload.IntPointerFieldC;

                [UnscopedRef]
                internal unsafe ref NativeAa* AsAStructPointer => ref this.Payload.AStructPointerField;

                [UnscopedRef]
                internal unsafe ref double* AsDoublePointer2 => ref this.Payload.DoublePointerFieldB;

                [UnscopedRef]
                internal unsafe ref BStrPointer* AsPStructPointer => ref this.Payload.PStructPointerField;

                [UnscopedRef]
                internal unsafe ref ComUnknown** AsXPointerPointer => ref this.Payload.XPointerPointerField;

                [UnscopedRef]
                internal unsafe ref DispatchProxy** AsUPointerPointer => ref this.Payload.UPointerPointerField;

                [UnscopedRef]
                internal unsafe ref global::Interop.Structs.TrailingArrayHeader** AsIPointerPointer => ref this.Payload.IPointerPointerField;

                [UnscopedRef]
                internal unsafe ref NativeUnion* AsRecordPointer => ref this.Payload.RecordPointerField;

                [StructLayout(LayoutKind.Explicit)]
                [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
                internal struct NativeRecordFields
                {
                    [FieldOffset(0)]
                    internal SByteValue QStructField;

                    [FieldOffset(0)]
                    internal byte ByteField;

                    [FieldOffset(0)]
                    internal short ShortField;

                    [FieldOffset(0)]
                    internal ushort UShortField;

                    [FieldOffset(0)]
                    internal int IntField;

                    [FieldOffset(0)]
                    internal uint UIntField;

                    [FieldOffset(0)]
                    internal int IntFieldB;

                    [FieldOffset(0)]
                    internal uint UIntFieldB;

                    [FieldOffset(0)]
                    internal long LongField;

                    [FieldOffset(0)]
                    internal ulong ULongField;

                    [FieldOffset(0)]
                    internal float FloatField;

                    [FieldOffset(0)]
                    internal double DoubleField;

                    [FieldOffset(0)]
                    internal VariantBool UStructField;

                    [FieldOffset(0)]
                    internal VariantBool UStructFieldB;

                    [FieldOffset(0)]
                    internal int IntFieldC;

                    [FieldOffset(0)]
                    internal NativeAa AStructField;

                    [FieldOffset(0)]
                    internal double DoubleFieldB;

                    [FieldOffset(0)]
                    internal FILETIME FileTimeField;

                    [FieldOffset(0)]
                    internal unsafe Guid* GuidPointerField;

                    [FieldOffset(0)]
                    internal unsafe NativeSizeRecord* APointerField;

                    [FieldOffset(0)]
                    internal BStrPointer PStructField;

                    [FieldOffset(0)]
                    internal BufferRef PStructFieldB;

                    [FieldOffset(0)]
                    internal NativeBufferInfo YStructField;

                    [FieldOffset(0)]
                    internal AnsiStringBuffer TStructField;

                    [FieldOffset(0)]
                    internal WideStringBuffer TStructFieldB;

                    [FieldOffset(0)]
                    internal unsafe ComUnknown* XPointerField;

                    [FieldOffset(0)]
                    internal unsafe DispatchProxy* UPointerField;

                    [FieldOffset(0)]
                    internal unsafe global::App.Sta.ComStream* VPointerField;

                    [FieldOffset(0)]
                    internal unsafe global::App.Sta.ComStorage* ZPointerField;

                    [FieldOffset(0)]
                    internal unsafe DeviceIdentity* CPointerField;

                    [FieldOffset(0)]
                    internal unsafe global::Interop.Structs.TrailingArrayHeader* IPointerField;

                    [FieldOffset(0)]
                    internal ResultBlock RStructField;

                    [FieldOffset(0)]
                    internal ByteRef YStructFieldB;

                    [FieldOffset(0)]
                    internal ShortRef VStructField;

                    [FieldOffset(0)]
                    internal UShortRef ZStructField;

                    [FieldOffset(0)]
                    internal IntRef WStructField;

                    [FieldOffset(0)]
                    internal DiskEntryRecord AStructFieldB;

                    [FieldOffset(0)]
                    internal LongRef VStructFieldB;

                    [FieldOffset(0)]
                    internal ULongRef ZStructFieldB;

                    [FieldOffset(0)]
                    internal FloatRef UStructFieldC;

                    [FieldOffset(0)]
                    internal DoubleHolder TStructFieldC;

                    [FieldOffset(0)]
                    internal TimeRef PStructFieldC;

                    [FieldOffset(0)]
                    internal IntBlock YStructFieldC;

                    [FieldOffset(0)]
                    internal NestedRef SStructField;

                    [FieldOffset(0)]
                    internal DoubleRef TStructFieldD;

                    [FieldOffset(0)]
                    internal FileTimeRef UStructFieldD;

                    [FieldOffset(0)]
                    internal GuidRef SStructFieldB;

                    [FieldOffset(0)]
                    internal AliasRef RStructFieldB;

                    [FieldOffset(0)]
                    internal ArrayRef QStructFieldB;

                    [FieldOffset(0)]
                    internal PointerListRef QStructFieldC;

                    [FieldOffset(0)]
                    internal ResultRef WStructFieldB;

                    [FieldOffset(0)]
                    internal StructRef XStructField;

                    [FieldOffset(0)]
                    internal FlagRef XStructFieldB;

                    [FieldOffset(0)]
                    internal AnsiStringBuffer TStructFieldE;

                    [FieldOffset(0)]
                    internal unsafe byte* BytePointerField;

                    [FieldOffset(0)]
                    internal unsafe short* ShortPointerField;

                    [FieldOffset(0)]
                    internal unsafe ushort* UShortPointerField;

                    [FieldOffset(0)]
                    internal unsafe int* IntPointerField;

                    [FieldOffset(0)]
                    internal unsafe uint* UIntPointerField;

                    [FieldOffset(0)]
                    internal unsafe int* IntPointerFieldB;

                    [FieldOffset(0)]
                    internal unsafe uint* UIntPointerFieldB;

                    [FieldOffset(0)]
                    internal unsafe float* FloatPointerField;

                    [FieldOffset(0)]
                    internal unsafe double* DoublePointerField;

                    [FieldOffset(0)]
                    internal unsafe VariantBool* UStructPointerField;

                    [FieldOffset(0)]
                    internal unsafe DecimalLayout* QStructPointerField;

                    [FieldOffset(0)]
                    internal unsafe int* IntPointerFieldC;

                    [FieldOffset(0)]
                    internal unsafe NativeAa* AStructPointerField;

                    [FieldOffset(0)]
                    internal unsafe double* DoublePointerFieldB;

                    [FieldOffset(0)]
                    internal unsafe BStrPointer* PStructPointerField;

                    [FieldOffset(0)]
                    internal unsafe ComUnknown** XPointerPointerField;

                    [FieldOffset(0)]
                    internal unsafe DispatchProxy** UPointerPointerField;

                    [FieldOffset(0)]
                    internal unsafe global::Interop.Structs.TrailingArrayHeader** IPointerPointerField;

                    [FieldOffset(0)]
                    internal unsafe NativeUnion* RecordPointerField;
                }
            }
        }
    }
}
