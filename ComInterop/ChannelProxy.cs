namespace ComInterop {
	using System;
	using System.CodeDom.Compiler;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using Interop;

	[Guid("0000002F-0000-0000-C000-000000000046")]
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
	internal unsafe partial struct ChannelProxy : global::Interop.IComIid
	{
		private void** vtable;

		internal HResult QueryInterface<TInterface>(out TInterface result) where TInterface : class
		{
			void* pointer = null;
			try
			{
				var iid = typeof(TInterface).GUID;
				var hr = QueryInterface(&iid, &pointer);
				result = pointer == null ? default : (TInterface)Marshal.GetObjectForIUnknown((IntPtr)pointer);
				return hr;
			}
			finally
			{
				if (pointer != null)
				{
					Marshal.Release((IntPtr)pointer);
				}
			}
		}

		internal void GetGuid(out Guid result)
		{
			fixed (Guid* pointer = &result)
			{
				GetGuid(pointer);
			}
		}

		internal void GetHandle(out CoTaskMemHandle result)
		{
			result = new CoTaskMemHandle(0, true);
			BStrPointer value;
			GetHandle(&value);
			Marshal.InitHandle(result, (nint)value);
		}

		internal void Invoke(void* data, string fieldName, out VariantValue value)
		{
			fixed (char* name = fieldName)
			{
				Invoke(data, (WideStringPointer)name, out value);
			}
		}

		internal void InvokeWithOutput(void* data, string fieldName, out VariantValue value, out void* arrayData)
		{
			fixed (void** arrayPointer = &arrayData)
			{
				fixed (char* name = fieldName)
				{
					InvokeWithOutput(data, (WideStringPointer)name, out value, arrayPointer);
				}
			}
		}

		internal void SetField(uint flags, void* data, string fieldName, in VariantValue pvarField)
		{
			fixed (char* name = fieldName)
			{
				SetField(flags, data, (WideStringPointer)name, in pvarField);
			}
		}

		internal void SetFieldNoCopy(uint flags, void* data, string fieldName, in VariantValue pvarField)
		{
			fixed (char* name = fieldName)
			{
				SetFieldNoCopy(flags, data, (WideStringPointer)name, in pvarField);
			}
		}

		internal void GetFieldNames(ref uint count, Span<BStrPointer> names)
		{
			fixed (BStrPointer* pointer = &names.GetPinnableReference())
			{
				GetFieldNames(ref count, pointer);
			}
		}

		internal void CreateCopy(void* source, out void* destination)
		{
			fixed (void** pointer = &destination)
			{
				CreateCopy(source, pointer);
			}
		}

		static ref readonly Guid global::Interop.IComIid.Guid
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => ref Unsafe.AsRef(in ComInterfaceId);
		}

		/// <summary>
		/// The IID of this interface: <c>0000002f-0000-0000-C000-000000000046</c>.
		/// </summary>
		internal static readonly Guid ComInterfaceId = new Guid(47, 0, (ushort)0, 192, 0, 0, 0, 0, 0, 0, 70);
	}
}
