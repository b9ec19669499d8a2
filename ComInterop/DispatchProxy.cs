namespace ComInterop {
	using System;
	using System.CodeDom.Compiler;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using ComStructs;
	using Interop;
	using PointerBlock = System.Runtime.InteropServices.ComTypes.DISPPARAMS;

	[Guid("00020400-0000-0000-C000-000000000046")]
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
	internal unsafe partial struct DispatchProxy : global::Interop.IComIid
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

		internal void GetIdsOfNames(in Guid riid, ReadOnlySpan<WideStringBuffer> names, uint localeId, out int dispatchId)
		{
			fixed (WideStringBuffer* namesPointer = &names.GetPinnableReference())
			{
				fixed (Guid* riidPointer = &riid)
				{
					GetIdsOfNames(riidPointer, namesPointer, (uint)names.Length, localeId, out dispatchId);
				}
			}
		}

		static ref readonly Guid global::Interop.IComIid.Guid
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => ref Unsafe.AsRef(in ComInterfaceId);
		}

		/// <summary>
		/// The IID of this interface: <c>00020400-0000-0000-C000-000000000046</c>.
		/// </summary>
		internal static readonly Guid ComInterfaceId = new Guid(132096, 0, (ushort)0, 192, 0, 0, 0, 0, 0, 0, 70);

		internal void InvokeDispatch(int dispatchId, in Guid riid, uint localeId, MenuFlags flags, in PointerBlock pDispParams, out VariantValue result, out ClassDescriptor exceptionInfo, out uint argumentError)
		{
			fixed (uint* argumentErrorPointer = &argumentError)
			{
				fixed (Guid* riidPointer = &riid)
				{
					InvokeDispatch(dispatchId, riidPointer, localeId, flags, in pDispParams, out result, out exceptionInfo, argumentErrorPointer);
				}
			}
		}

		internal void InvokeDispatchSimple(int dispatchId, in Guid riid, uint localeId, MenuFlags flags, in PointerBlock pDispParams, out VariantValue result, out ClassDescriptor exceptionInfo)
		{
			fixed (Guid* riidPointer = &riid)
			{
				InvokeDispatch(dispatchId, riidPointer, localeId, flags, in pDispParams, out result, out exceptionInfo, (uint*)null);
			}
		}
	}
}
