using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Interop;

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal readonly struct Win32Bool : IEquatable<Win32Bool>
{
    internal readonly int Value;

    internal Win32Bool(int value)
    {
        this.Value = value;
    }

    public static implicit operator int(Win32Bool value)
    {
        return value.Value;
    }

    public static explicit operator Win32Bool(int value)
    {
        return new Win32Bool(value);
    }

    public static bool operator ==(Win32Bool left, Win32Bool right)
    {
        return left.Value == right.Value;
    }

    public static bool operator !=(Win32Bool left, Win32Bool right)
    {
        return !(left == right);
    }

    public bool Equals(Win32Bool other)
    {
        return this.Value == other.Value;
    }

    public override bool Equals(object? obj)
    {
        return obj is Win32Bool other && Equals(other);
    }

    public override int GetHashCode()
    {
        return this.Value.GetHashCode();
    }

    public override string ToString()
    {
        return $"{nameof(Win32Bool)} {{ {nameof(Value)} = {this.Value:X} }}";
    }

    internal Win32Bool(bool value)
    {
        this.Value = value ? 1 : 0;
    }

    public static implicit operator bool(Win32Bool value)
    {
        return value.Value != 0;
    }

    public static implicit operator Win32Bool(bool value)
    {
        return new Win32Bool(value);
    }
}

[StructLayout(LayoutKind.Sequential)]
[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal readonly unsafe struct BStrPointer : IEquatable<BStrPointer>
{
    internal readonly char* Address;

    internal BStrPointer(char* value)
    {
        this.Address = value;
    }

    internal BStrPointer(nint value) : this((char*)value)
    {
    }

    public static implicit operator char*(BStrPointer value)
    {
        return value.Address;
    }

    public static explicit operator BStrPointer(char* value)
    {
        return new BStrPointer(value);
    }

    public static bool operator ==(BStrPointer left, BStrPointer right)
    {
        return (IntPtr)left.Address == (IntPtr)right.Address;
    }

    public static bool operator !=(BStrPointer left, BStrPointer right)
    {
        return !(left == right);
    }

    public bool Equals(BStrPointer other)
    {
        return (IntPtr)this.Address == (IntPtr)other.Address;
    }

    public override bool Equals(object? obj)
    {
        return obj is BStrPointer other && Equals(other);
    }

    public override int GetHashCode()
    {
        return (int)this.Address;
    }

    public override string? ToString()
    {
        if ((IntPtr)this.Address == default(IntPtr))
        {
            return null;
        }
        return Marshal.PtrToStringBSTR((IntPtr)this.Address);
    }

    public static implicit operator nint(BStrPointer value)
    {
        return (IntPtr)value.Address;
    }

    public static explicit operator BStrPointer(nint value)
    {
        return new BStrPointer((char*)value.ToPointer());
    }

    public static explicit operator BStrPointer(nuint value)
    {
        return new BStrPointer((char*)value.ToPointer());
    }

    internal int CountChars()
    {
        if ((IntPtr)this.Address != default(IntPtr))
        {
            return checked((int)(*(uint*)((byte*)this.Address - 4) / 2u));
        }
        return 0;
    }

    public static implicit operator ReadOnlySpan<char>(BStrPointer value)
    {
        if ((IntPtr)value.Address == default(IntPtr))
        {
            return default(ReadOnlySpan<char>);
        }
        return new ReadOnlySpan<char>(value.Address, *(int*)((byte*)value.Address - 4) / 2);
    }

    internal ReadOnlySpan<char> AsSpan()
    {
        return (ReadOnlySpan<char>)this;
    }
}

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal readonly struct SByteValue : IEquatable<SByteValue>
{
    internal readonly sbyte Value;

    internal SByteValue(sbyte value)
    {
        this.Value = value;
    }

    public static implicit operator sbyte(SByteValue value)
    {
        return value.Value;
    }

    public static explicit operator SByteValue(sbyte value)
    {
        return new SByteValue(value);
    }

    public static bool operator ==(SByteValue left, SByteValue right)
    {
        return left.Value == right.Value;
    }

    public static bool operator !=(SByteValue left, SByteValue right)
    {
        return !(left == right);
    }

    public bool Equals(SByteValue other)
    {
        return this.Value == other.Value;
    }

    public override bool Equals(object? obj)
    {
        return obj is SByteValue other && Equals(other);
    }

    public override int GetHashCode()
    {
        return this.Value.GetHashCode();
    }

    public override string ToString()
    {
        return $"{nameof(SByteValue)} {{ {nameof(Value)} = {this.Value:X} }}";
    }
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal struct DecimalLayout
{
    internal ushort Reserved;

    internal DecimalLayout.DecimalScaleSign ScaleSign;

    internal uint High;

    internal DecimalLayout.DecimalLow64 Low64;

    public DecimalLayout(decimal value)
    {
        this = Unsafe.As<decimal, DecimalLayout>(ref value);
    }

    public static implicit operator decimal(DecimalLayout value)
    {
        return Unsafe.As<DecimalLayout, decimal>(ref value);
    }

    public static implicit operator DecimalLayout(decimal value)
    {
        return new DecimalLayout(value);
    }

    [StructLayout(LayoutKind.Explicit)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    internal struct DecimalScaleSign
    {
        [FieldOffset(0)]
        internal DecimalLayout.DecimalScaleSign.ScaleSignBytes Bytes;

        [FieldOffset(0)]
        internal ushort Word;

        [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
        internal struct ScaleSignBytes
        {
            internal byte Scale;

            internal byte Sign;
        }
    }

    [StructLayout(LayoutKind.Explicit)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    internal struct DecimalLow64
    {
        [FieldOffset(0)]
        internal DecimalLayout.DecimalLow64.LowHighWords Words;

        [FieldOffset(0)]
        internal ulong Value64;

        [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
        internal struct LowHighWords
        {
            internal uint Low;

            internal uint High;
        }
    }
}

[DebuggerDisplay("{DebuggerDisplay,nq}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal readonly struct HResult : IEquatable<HResult>
{
    internal readonly int Code;

    internal HResult(int value)
    {
        this.Code = value;
    }

    public static implicit operator int(HResult value)
    {
        return value.Code;
    }

    public static explicit operator HResult(int value)
    {
        return new HResult(value);
    }

    public static bool operator ==(HResult left, HResult right)
    {
        return left.Code == right.Code;
    }

    public static bool operator !=(HResult left, HResult right)
    {
        return !(left == right);
    }

    public bool Equals(HResult other)
    {
        return this.Code == other.Code;
    }

    public override bool Equals(object? obj)
    {
        return obj is HResult other && Equals(other);
    }

    public override int GetHashCode()
    {
        return this.Code.GetHashCode();
    }

    public override string ToString()
    {
        return string.Format(CultureInfo.InvariantCulture, Localization.UiStrings.l(), this.Code);
    }

    public static implicit operator uint(HResult value)
    {
        return (uint)value.Code;
    }

    public static explicit operator HResult(uint value)
    {
        return new HResult((int)value);
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal bool IsSuccess
    {
        get
        {
            return this.Code >= 0;
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal bool IsFailure
    {
        get
        {
            return this.Code < 0;
        }
    }

    internal HResult ThrowIfFailed(nint errorInfo = 0)
    {
        Marshal.ThrowExceptionForHR(this.Code, errorInfo);
        return this;
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string DebuggerDisplay
    {
        get
        {
            return string.Format("{0}: Code: {1}", this.ToString(), Marshal.GetPInvokeErrorMessage(this.Code));
        }
    }

    internal string ToFormattedString(string format, IFormatProvider provider)
    {
        return ((uint)this.Code).ToString(format, provider);
    }
}

[DebuggerDisplay("{DebuggerDisplay}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal readonly unsafe struct AnsiStringPointer : IEquatable<AnsiStringPointer>
{
    internal readonly byte* Pointer;

    internal AnsiStringPointer(byte* value)
    {
        this.Pointer = value;
    }

    public static implicit operator byte*(AnsiStringPointer value)
    {
        return value.Pointer;
    }

    public static explicit operator AnsiStringPointer(byte* value)
    {
        return new AnsiStringPointer(value);
    }

    public bool Equals(AnsiStringPointer other)
    {
        return (IntPtr)this.Pointer == (IntPtr)other.Pointer;
    }

    public override bool Equals(object? obj)
    {
        return obj is AnsiStringPointer other && Equals(other);
    }

    public override int GetHashCode()
    {
        return (int)this.Pointer;
    }

    internal int GetLength()
    {
        byte* value = this.Pointer;
        if (value == null)
        {
            return 0;
        }
        while (*value != 0)
        {
            value++;
        }
        return checked((int)(value - this.Pointer));
    }

    public override string? ToString()
    {
        if ((IntPtr)this.Pointer != default(IntPtr))
        {
            return new string((sbyte*)this.Pointer, 0, this.GetLength(), Encoding.Default);
        }
        return null;
    }

    internal ReadOnlySpan<byte> AsSpan()
    {
        if ((IntPtr)this.Pointer != default(IntPtr))
        {
            return new ReadOnlySpan<byte>(this.Pointer, this.GetLength());
        }
        return default(ReadOnlySpan<byte>);
    }

    private string? DebuggerDisplay
    {
        get
        {
            return this.ToString();
        }
    }
}

[StructLayout(LayoutKind.Sequential)]
[DebuggerDisplay("{DebuggerDisplay}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal readonly unsafe struct WideStringPointer : IEquatable<WideStringPointer>
{
    internal readonly char* Pointer;

    internal WideStringPointer(char* value)
    {
        this.Pointer = value;
    }

    public static explicit operator char*(WideStringPointer value)
    {
        return value.Pointer;
    }

    public static implicit operator WideStringPointer(char* value)
    {
        return new WideStringPointer(value);
    }

    public bool Equals(WideStringPointer other)
    {
        return (IntPtr)this.Pointer == (IntPtr)other.Pointer;
    }

    public override bool Equals(object? obj)
    {
        return obj is WideStringPointer other && Equals(other);
    }

    public override int GetHashCode()
    {
        return (int)this.Pointer;
    }

    internal int GetLength()
    {
        char* value = this.Pointer;
        if (value == null)
        {
            return 0;
        }
        while (*value != 0)
        {
            value++;
        }
        return checked((int)(value - this.Pointer));
    }

    public override string? ToString()
    {
        if ((IntPtr)this.Pointer != default(IntPtr))
        {
            return new string(this.Pointer);
        }
        return null;
    }

    internal ReadOnlySpan<char> AsSpan()
    {
        if ((IntPtr)this.Pointer != default(IntPtr))
        {
            return new ReadOnlySpan<char>(this.Pointer, this.GetLength());
        }
        return default(ReadOnlySpan<char>);
    }

    private string? DebuggerDisplay
    {
        get
        {
            return this.ToString();
        }
    }
}

[DebuggerDisplay("{DebuggerDisplay,nq}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal readonly unsafe struct AnsiStringBuffer : IEquatable<AnsiStringBuffer>
{
    internal readonly byte* Pointer;

    internal AnsiStringBuffer(byte* value)
    {
        this.Pointer = value;
    }

    internal AnsiStringBuffer(nint value) : this((byte*)value)
    {
    }

    public static implicit operator byte*(AnsiStringBuffer value)
    {
        return value.Pointer;
    }

    public static implicit operator AnsiStringBuffer(byte* value)
    {
        return new AnsiStringBuffer(value);
    }

    public static bool operator ==(AnsiStringBuffer left, AnsiStringBuffer right)
    {
        return (IntPtr)left.Pointer == (IntPtr)right.Pointer;
    }

    public static bool operator !=(AnsiStringBuffer left, AnsiStringBuffer right)
    {
        return !(left == right);
    }

    public bool Equals(AnsiStringBuffer other)
    {
        return (IntPtr)this.Pointer == (IntPtr)other.Pointer;
    }

    public override bool Equals(object? obj)
    {
        return obj is AnsiStringBuffer other && Equals(other);
    }

    public override int GetHashCode()
    {
        return (int)this.Pointer;
    }

    public override string? ToString()
    {
        return new AnsiStringPointer(this.Pointer).ToString();
    }

    public static implicit operator AnsiStringPointer(AnsiStringBuffer value)
    {
        return new AnsiStringPointer(value.Pointer);
    }

    internal int GetLength()
    {
        return new AnsiStringPointer(this.Pointer).GetLength();
    }

    internal Span<byte> AsSpan()
    {
        if ((IntPtr)this.Pointer != default(IntPtr))
        {
            return new Span<byte>(this.Pointer, this.GetLength());
        }
        return default(Span<byte>);
    }

    private string? DebuggerDisplay
    {
        get
        {
            return this.ToString();
        }
    }
}

[DebuggerDisplay("{DebuggerDisplay,nq}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal readonly unsafe struct WideStringBuffer : IEquatable<WideStringBuffer>
{
    internal readonly char* Pointer;

    internal WideStringBuffer(char* value)
    {
        this.Pointer = value;
    }

    internal WideStringBuffer(nint value) : this((char*)value)
    {
    }

    public static implicit operator char*(WideStringBuffer value)
    {
        return value.Pointer;
    }

    public static implicit operator WideStringBuffer(char* value)
    {
        return new WideStringBuffer(value);
    }

    public static bool operator ==(WideStringBuffer left, WideStringBuffer right)
    {
        return (IntPtr)left.Pointer == (IntPtr)right.Pointer;
    }

    public static bool operator !=(WideStringBuffer left, WideStringBuffer right)
    {
        return !(left == right);
    }

    public bool Equals(WideStringBuffer other)
    {
        return (IntPtr)this.Pointer == (IntPtr)other.Pointer;
    }

    public override bool Equals(object? obj)
    {
        return obj is WideStringBuffer other && Equals(other);
    }

    public override int GetHashCode()
    {
        return (int)this.Pointer;
    }

    public override string? ToString()
    {
        return new WideStringPointer(this.Pointer).ToString();
    }

    public static implicit operator WideStringPointer(WideStringBuffer value)
    {
        return new WideStringPointer(value.Pointer);
    }

    internal int GetLength()
    {
        return new WideStringPointer(this.Pointer).GetLength();
    }

    internal Span<char> AsSpan()
    {
        if ((IntPtr)this.Pointer != default(IntPtr))
        {
            return new Span<char>(this.Pointer, this.GetLength());
        }
        return default(Span<char>);
    }

    private string? DebuggerDisplay
    {
        get
        {
            return this.ToString();
        }
    }
}

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal readonly struct VariantBool : IEquatable<VariantBool>
{
    internal readonly short Value;

    internal VariantBool(short value)
    {
        this.Value = value;
    }

    public static implicit operator short(VariantBool value)
    {
        return value.Value;
    }

    public static explicit operator VariantBool(short value)
    {
        return new VariantBool(value);
    }

    public static bool operator ==(VariantBool left, VariantBool right)
    {
        return left.Value == right.Value;
    }

    public static bool operator !=(VariantBool left, VariantBool right)
    {
        return !(left == right);
    }

    public bool Equals(VariantBool other)
    {
        return this.Value == other.Value;
    }

    public override bool Equals(object? obj)
    {
        return obj is VariantBool other && Equals(other);
    }

    public override int GetHashCode()
    {
        return this.Value.GetHashCode();
    }

    public override string ToString()
    {
        return $"{nameof(VariantBool)} {{ {nameof(Value)} = {this.Value:X} }}";
    }

    internal static readonly VariantBool TrueValue = (VariantBool)(short)(-1);

    internal static readonly VariantBool FalseValue = (VariantBool)(short)0;

    internal VariantBool(bool value)
    {
        this.Value = (short)(value ? TrueValue : FalseValue);
    }

    public static implicit operator bool(VariantBool value)
    {
        return value != FalseValue;
    }

    public static implicit operator VariantBool(bool value)
    {
        return value ? TrueValue : FalseValue;
    }
}
