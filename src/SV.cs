/*
 * Wraps raw addresses of interpreter scalars and arrays and reads their memory directly through
 * fixed pointer offsets, turning the values into .NET objects and primitives. An SV holds the
 * interpreter, the value's address and whether it owns a reference count; owned wrappers raise the
 * count on request and give it back in Dispose or the finalizer, under a lock on the interpreter.
 * Conversions test the flag bits first: references may lead to a stored GCHandle, to a blessed
 * PerlNET package holding a boxed primitive, or to another wrapper, while plain scalars are read
 * from their string, float or integer slots. When the flags give no direct answer, the conversions
 * fall back to interpreter calls such as sv_2iv. AV adds a read-only list over an array's element
 * pointers, AV_enumerator walks it, and IInterpreter declares the operations called on raw
 * addresses.
 */
using System;
using System.Text;
using System.Globalization;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PerlRuntime
{
	/// <summary>
	/// Carries a stack trace text supplied by the caller and reports it through StackTrace in place
	/// of the one the runtime records.
	/// </summary>
	public class PerlException : Exception
	{
		string stacktrace;

		public PerlException(string message, string stacktrace) : base(message)
		{
			this.stacktrace = stacktrace;
		}

		public override string StackTrace
		{
			get
			{
				return this.stacktrace;
			}
		}
	}

	/// <summary>
	/// The low byte of the flags word holds the sv_type, so Flags masks it out on read and keeps it
	/// on write; OK gathers every public and private value bit, and a scalar with none of them is
	/// treated as having no value.
	/// </summary>
	[Flags]
	public enum sv_flags: uint
	{
		/* Masks */
		TYPEMASK = 0x000000ff, /* 0xff */

		/* Flags used or reserved */
		OBJECT = 0x00001000,
		GMG = 0x00002000,
		SMG = 0x00004000,
		RMG = 0x00008000,

		/* General flags */
		IOK = 0x00010000,
		NOK = 0x00020000,
		POK = 0x00040000,
		ROK = 0x00080000,

		READONLY = 0x00800000,
		IOKp = 0x01000000,
		NOKp = 0x02000000,
		POKp = 0x04000000,

		AMAGIC = 0x10000000,
		UTF8 = 0x20000000,
		IVisUV = 0x80000000,

		OK = (IOK | NOK | POK | IOKp | NOKp | POKp),
	}

	/// <summary>
	/// Read by Type from the low flags byte; PVAV makes RV and ToObject return an AV, and package
	/// requires PVHV for a stash.
	/// </summary>
	public enum sv_type: int {
		NULL = 0,
		IV = 1,
		NV = 2,
		RV = 3,
		PV = 4,
		PVIV = 5,
		PVNV = 6,
		PVMG = 7,
		PVBM = 8,
		PVLV = 9,
		PVAV = 10,
		PVHV = 11,
		PVCV = 12,
		PVGV = 13,
		PVFM = 14,
		PVIO = 15,
	}

	/// <summary>
	/// Each instance is a view onto one interpreter value at address sv; every property reads or
	/// writes that memory directly.
	/// </summary>
	public class SV: IDisposable
	{
		protected Interpreter interp;
		protected long sv;		/* pointer to SV structure */
		/// <summary>
		/// Offsets assume an 8-byte IV and pointer: the body pointer sits at 0, the refcount at 8
		/// and the flags word at 12.
		/// </summary>
		protected const int ivsize = 8;	/* sizeof(IV) = 8 */
		/// <summary>
		/// Only an owned wrapper gives a reference back in Dispose; unowned wrappers never change
		/// the count.
		/// </summary>
		protected bool owned;		/* owned as a .NET object or not */

		/// <summary>
		/// An owned wrapper needs a nonzero address, and an unowned one may not raise the count and
		/// gets no finalizer, since it has nothing to release.
		/// </summary>
		public SV(Interpreter interp, long sv, bool owned, bool inc)
		{
			this.interp = interp;
			this.sv = sv;
			this.owned = owned;
			if (owned)
			{
				if (sv == 0)
					throw new ApplicationException("cannot own Nullsv");
				// Dispose decrements once for any owned wrapper, so with inc false the caller's
				// existing count passes to this wrapper.
				if (inc)
					this.refcount++;
			}
			else
			{
				if (inc)
					throw new ApplicationException("don't inc REFCNT on unowned SV");
				GC.SuppressFinalize(this);
			}
		}

		public SV(Interpreter interp, long sv, bool owned): this(interp, sv, owned, false)
		{
		}

		/// <summary>
		/// Borrowed view, as RV and package use for short-lived reads of targets.
		/// </summary>
		public SV(Interpreter interp, long sv): this(interp, sv, false, false)
		{
		}

		~SV()
		{
			// Only free owned object.
			Dispose();
		}

		/// <summary>
		/// Returns early without clearing anything when unowned, when there is no interpreter, or
		/// when the interpreter is no longer alive. For a non-reference, a count above 1 is
		/// decremented in memory, for example 3 becomes 2, while a count of 1 goes to interp.decref
		/// so the interpreter can free the value. A second call returns at the first check, because
		/// owned is cleared at the end.
		/// </summary>
		public void Dispose()
		{
			if (!owned)
				return;

			if (this.interp == null)
				return;

			lock (interp)
			{
				if (!interp.IsAlive)
					return;

				int refcount = this.refcount;
				if ((Flags & sv_flags.ROK) == 0)
				{
					if (refcount > 1)
						this.refcount = refcount - 1;
					else
						interp.decref(sv);
				}
				else
				{
					// Possible race: decref from .NET and Perl at the same time.
					if (refcount == 1)
					{
						SV rv = RV;
						if (rv.refcount <= 1)
						{
							// When this is the last reference to a target that is itself on its
							// last count, the GCHandle kept in the blessed target, either GCH or
							// Null, is freed before the interpreter releases it.
							long handle = gch();

							if (handle == 0)
								handle = gch("PerlNET::Null");

							if (handle != 0)
							{
								((GCHandle)(IntPtr)handle).Free();
								// Clearing the value bits makes later gch lookups on this target
								// find neither IOK nor NOK and return 0, so the freed handle is
								// not read again.
								rv.Flags &= ~sv_flags.OK;
							}
						}
					}

					interp.decref(sv);
				}
			}

			// Zeroing sv together with owned means the finalizer or a repeated Dispose cannot
			// release the same count twice.
			sv = 0;
			owned = false;

			GC.SuppressFinalize(this);
		}

		/* Data structure mapping */

		/* struct sv */
		public unsafe sv_type Type
		{
			get
			{
				// Reads the single byte at the flags address, which is the TYPEMASK part on a
				// little-endian machine.
				sbyte *t = (sbyte *)(sv + ivsize + 4);
				return (sv_type)(*t);
			}
		}

		public unsafe sv_flags Flags
		{
			get
			{
				// Example: a word of 0x00040004 reads as POK, while Type reads 4, PV.
				uint *f = (uint *)(sv + ivsize + 4);
				return (sv_flags)(*f & (uint)~sv_flags.TYPEMASK);
			}

			set
			{
				// The type byte is kept, so setting POK|IOK on a PV word leaves its low byte at 4.
				uint *f = (uint *)(sv + ivsize + 4);
				*f = (*f & (uint)sv_flags.TYPEMASK) |
				     ((uint)value & (uint)~sv_flags.TYPEMASK);
			}
		}

		protected unsafe int refcount
		{
			get
			{
				// The count is read and written straight in memory, without an interpreter call.
				int *rc = (int *)(sv + ivsize);
				return *rc;
			}

			set
			{
				int *rc = (int *)(sv + ivsize);
				*rc = value;
			}
		}

		protected unsafe byte *any
		{
			get
			{
				// The first word points to the body structure; CUR, LEN, IVX, NVX and the array
				// element pointer are all offsets from it.
				return (byte *)(*(long *)sv);
			}

			set
			{
			    *(ulong *)sv = (ulong)value;
			}
		}

		/* struct xpv */
		protected unsafe int CUR
		{
			get
			{
				// For strings this is the byte length; AV treats it as the fill index, the last
				// valid index.
				return * (int *)(any + ivsize);
			}
		}

		protected unsafe int LEN
		{
			get
			{
				return * (int *)(any + 2 * ivsize);
			}
		}

		protected unsafe long IVX
		{
			get
			{
				// Shares its slot with UVX, so IVisUV decides which reading applies.
				return * (long *)(any + 3 * ivsize);
			}
		}

		protected unsafe ulong UVX
		{
			get
			{
				return * (ulong *)(any + 3 * ivsize);
			}
		}

		protected unsafe double NVX
		{
			get
			{
				// IV64 and UV64 read this same slot as integers for the Int64 and UInt64 packages.
				return * (double *)(any + 4 * ivsize);
			}
		}

		/* struct xpviv */
		protected unsafe long IV64
		{
			get
			{
				return * (long *)(any + 4 * ivsize);
			}
		}

		protected unsafe ulong UV64
		{
			get
			{
				return * (ulong *)(any + 4 * ivsize);
			}
		}

		/* struct xpvnv */
		protected unsafe decimal DECIMAL
		{
			get
			{
				// The body's first word points to a 16-byte buffer: scale at byte 2, a sign byte
				// where nonzero means negative, then hi, lo and mid, which are reordered into
				// decimal's (lo, mid, hi) argument order.
				byte *p = (byte *)(*(long *)any);
				byte scale = *(p + 2);
				bool sign = *(p + 3) != 0;
				int hi = *(int *)(p + 4);
				int lo = *(int *)(p + 8);
				int mid = *(int *)(p + 12);

				return new decimal(lo, mid, hi, sign, scale);
			}
		}

		protected unsafe string PVX
		{
			get
			{
				Encoding encoding;

				// Without the UTF8 flag the bytes are decoded with the platform's default
				// encoding.
				if ((Flags & sv_flags.UTF8) == 0)
					encoding = Encoding.Default;
				else
					encoding = Encoding.UTF8;

				// Exactly CUR bytes are decoded, so zero bytes inside the string are kept and no
				// terminator is needed.
				return new string((sbyte *)(*(long *)any), 0, CUR, encoding);
			}
		}

		public unsafe SV RV
		{
			get
			{
				// Callers test ROK first, because a non-reference throws here.
				if ((Flags & sv_flags.ROK) == 0)
					throw new InvalidOperationException();

				long rv = *(long *)any;
				if (rv == 0)
					return null;

				// The target is returned as a borrowed wrapper, and as an AV when it is an array;
				// a zero pointer gives null.
				SV t = new SV(this.interp, rv);
				if (t.Type == sv_type.PVAV)
					t = new AV(this.interp, rv);

				return t;
			}
		}

		/// <summary>
		/// Returns the integer handle held by a blessed target of the given package, from IVX or
		/// truncated from NVX, and 0 otherwise, so 0 also stands for no handle.
		/// </summary>
		private long gch(string package)
		{
			// Look up handle info stored in .NET object
			SV rv = RV;
			sv_flags f = rv.Flags;

			if ((f & sv_flags.OBJECT) != 0)
				if (rv.package == package)
				{
					if ((f & sv_flags.IOK) != 0)
						return rv.IVX;
					else if ((f & sv_flags.NOK) != 0)
						return (long)rv.NVX;
				}

			return 0;
		}

		private long gch()
		{
			return gch("PerlNET::GCH");
		}

		/// <summary>
		/// A PerlNET::Null target carries a GCHandle to a Type, returned here, or null when there
		/// is none.
		/// </summary>
		public Type GetNullType()
		{
			if ((Flags & sv_flags.ROK) != 0)
			{
				long handle = gch("PerlNET::Null");
				if (handle != 0)
					return (Type)((GCHandle)(IntPtr)handle).Target;
			}

			return null;
		}

		/// <summary>
		/// Boxes as int when the value fits and as long otherwise, for example 5 gives int 5 and
		/// 3000000000 gives long.
		/// </summary>
		private object SmallIV(long iv)
		{
			try
			{
				return Convert.ToInt32(iv);
			}
			catch (OverflowException)
			{
				return iv;
			}
		}

		private object SmallUV(ulong uv)
		{
			try
			{
				return Convert.ToUInt32(uv);
			}
			catch (OverflowException)
			{
				return uv;
			}
		}

		// ToObject

		public object ToObject()
		{
			// References come first: a GCH handle yields its .NET target, a null target yields
			// null, known PerlNET packages are unboxed, and anything else is wrapped. Plain
			// scalars take POK, then NOK, then IOK, then the private NOKp and IOKp bits, and throw
			// when none apply.
			sv_flags f = Flags;

			if ((f & sv_flags.ROK) != 0)
			{
				long handle = gch();
				if (handle != 0)
					return ((GCHandle)(IntPtr)handle).Target;

				SV rv = RV;
				if (rv == null)
					return null;

				f = rv.Flags;
				if ((f & sv_flags.OBJECT) != 0)
				{
					// If a package matches but its expected flag is missing, control falls through
					// to the generic wrapper; Char, Int64, UInt64, Decimal and Null return without
					// a flag check.
					if (rv.package == "PerlNET::Boolean")
					{
						if ((f & sv_flags.IOK) != 0)
							return (rv.IVX != 0);
						else if ((f & sv_flags.NOK) != 0)
							return (rv.NVX != 0);
					}
					else if (rv.package == "PerlNET::Char")
					{
						if ((f & sv_flags.IOK) != 0)
							return (char)rv.IVX;
						else
							return (char)0;
					}
					else if (rv.package == "PerlNET::Double")
					{
						if ((f & sv_flags.NOK) != 0)
							return rv.NVX;
					}
					else if (rv.package == "PerlNET::Single")
					{
						if ((f & sv_flags.NOK) != 0)
							return (float)rv.NVX;
					}
					else if (rv.package == "PerlNET::SByte")
					{
						if ((f & sv_flags.IOK) != 0)
							return (sbyte)rv.IVX;
					}
					else if (rv.package == "PerlNET::Int16")
					{
						if ((f & sv_flags.IOK) != 0)
							return (short)rv.IVX;
					}
					else if (rv.package == "PerlNET::Int32")
					{
						if ((f & sv_flags.IOK) != 0)
							return (int)rv.IVX;
					}
					else if (rv.package == "PerlNET::Int64")
					{
						return rv.IV64;
					}
					else if (rv.package == "PerlNET::Byte")
					{
						if ((f & sv_flags.IOK) != 0)
							return (byte)rv.IVX;
					}
					else if (rv.package == "PerlNET::UInt16")
					{
						if ((f & sv_flags.IOK) != 0)
							return (ushort)rv.IVX;
					}
					else if (rv.package == "PerlNET::UInt32")
					{
						if ((f & sv_flags.IOK) != 0)
							return (uint)rv.IVX;
						else if ((f & sv_flags.NOK) != 0)
							return Convert.ToUInt32(rv.NVX);
					}
					else if (rv.package == "PerlNET::UInt64")
					{
						return rv.UV64;
					}
					else if (rv.package == "PerlNET::Decimal")
					{
						return rv.DECIMAL;
					}
					else if (rv.package == "PerlNET::Null")
					{
						return null;
					}
				}

				// Only share owned objects
				return new SV(this.interp, rv.Address, owned, owned);
			}
			else
			{
				if ((f & sv_flags.OK) == 0)
				{
					// Assuming it being a reference
					if (Type == sv_type.PVAV)
						return new AV(this.interp, sv, owned, owned);
					else
						return null;
				}

				if ((f & sv_flags.POK) != 0)
					return PVX;
				else if ((f & sv_flags.NOK) != 0)
					return NVX;
				else if ((f & sv_flags.IOK) != 0)
				{
					// A zero UV falls through to SmallIV, so 0 comes back as int; UV 4000000000
					// comes back as uint.
					if ((f & sv_flags.IVisUV) != 0 && UVX != 0)
						return SmallUV(UVX);
					else
						return SmallIV(IVX);
				}
				else if ((f & sv_flags.NOKp) != 0)
					return NVX;
				else if ((f & sv_flags.IOKp) != 0)
				{
					if ((f & sv_flags.IVisUV) != 0 && UVX != 0)
						return SmallUV(UVX);
					else
						return SmallIV(IVX);
				}

				Interpreter.debug("cannot determine SV value");
				throw new ApplicationException("cannot determine SV value");
			}
		}

		public unsafe bool ToBoolean()
		{
			sv_flags f = Flags;
			if ((f & sv_flags.ROK) != 0)
			{
				long handle = gch();
				if (handle != 0)
					return interp.boolify(handle) != 0;

				SV rv = RV;
				if (rv == null)
					return false;

				f = rv.Flags;
				if ((f & sv_flags.OBJECT) != 0)
				{
					if (rv.package == "PerlNET::Boolean")
					{
						if ((f & sv_flags.IOK) != 0)
							return rv.IVX != 0;
						else if ((f & sv_flags.NOK) != 0)
							return rv.NVX != 0;
					}
					else if (rv.package == "PerlNET::Null")
					{
						return false;
					}
				}

				// Any other reference, blessed or not, counts as true.
				return true;
			}
			else
			{
				if ((f & sv_flags.OK) == 0)
					return false;

				if ((f & sv_flags.POK) != 0)
				{
					int cur = this.CUR;
					if (cur == 0)
						return false;

					// Only an empty string or the single character "0" is false, so "00" and "0.0"
					// are true.
					if (cur == 1 && *(sbyte *)(*(long *)any) == '0')
						return false;

					return true;
				}
				else if ((f & sv_flags.NOK) != 0)
					return NVX != 0;
				else if ((f & sv_flags.IOK) != 0)
					return IVX != 0;

				// Only the private value bits remain here, so the interpreter decides.
				return interp.sv_2bool(sv);
			}
		}

		/// <summary>
		/// A PerlNET::Char reference gives its stored code; anything else gives the first character
		/// of ToString, for example "abc" gives 'a', and 0 for null or empty.
		/// </summary>
		public char ToChar()
		{
			if ((Flags & sv_flags.ROK) != 0)
			{
				SV rv = RV;
				if (rv != null)
				{
					sv_flags f = rv.Flags;
					if ((f & sv_flags.OBJECT) != 0 &&
					    rv.package == "PerlNET::Char")
					{
						if ((f & sv_flags.IOK) != 0)
							return (char)rv.IVX;

						return (char)0;
					}
				}
			}

			String s = ToString();
			if (s != null && s.Length > 0)
				return s[0];

			return (char)0;
		}

		public int ToInt32()
		{
			sv_flags f = Flags;
			// The fast path truncates IVX to 32 bits, so an IVX of 4294967296 gives 0.
			if ((f & sv_flags.IOK) != 0)
				return (int)IVX;

			if ((f & sv_flags.ROK) != 0)
			{
				long handle = gch();
				if (handle != 0)
					return Convert.ToInt32(((GCHandle)(IntPtr)handle).Target);
				
				handle = gch("PerlNET::Null");
				if (handle != 0)
					return 0;
			}

			long sv2iv = interp.sv_2iv(sv);

			// An interpreter result of 0xffffffff comes back as -1.
			if (sv2iv == 0xffffffffL)
				return -1;
			else
				return (int)sv2iv;
		}

		public long ToInt64()
		{
			if ((Flags & sv_flags.ROK) != 0)
			{
				long handle = gch();
				if (handle != 0)
					return Convert.ToInt64(((GCHandle)(IntPtr)handle).Target);

				SV rv = RV;
				if (rv == null)
					return 0;

				if ((rv.Flags & sv_flags.OBJECT) != 0)
				{
					// ulong values are reinterpreted, so 18446744073709551615 gives -1; other
					// unboxed values go through Convert, which rounds doubles to even, so 2.5
					// gives 2.
					object obj = ToObject();
					if (obj is long)
						return (long)obj;
					else if (obj is ulong)
						return unchecked((long)(ulong)obj);
					else if (obj is SV)
					{
						((SV)obj).Dispose();
						return interp.sv_2i64(sv);
					}

					return Convert.ToInt64(obj);
				}
			}
			
			return interp.sv_2i64(sv);
		}

		public decimal ToDecimal()
		{
			object obj = ToObject();

			// A reference that did not unbox is disposed and read through ToInt32, while a null
			// result converts to 0.
			if (obj is decimal)
				return (decimal)obj;
			else if (obj is SV)
			{
				((SV)obj).Dispose();
				return ToInt32();
			}

			// LCID 1033 without user overrides fixes '.' as the decimal separator, so "1.5" parses
			// the same under any current culture.
			return Convert.ToDecimal(obj, new CultureInfo(1033, false));
		}

		public double ToDouble()
		{
			sv_flags f = Flags;
			// Like ToInt32, this order lets a plain float skip the reference checks, and a Null
			// reference gives 0.
			if ((f & sv_flags.NOK) != 0)
				return NVX;

			if ((f & sv_flags.ROK) != 0)
			{
				long handle = gch();
				if (handle != 0)
					return Convert.ToDouble(((GCHandle)(IntPtr)handle).Target);
				
				handle = gch("PerlNET::Null");
				if (handle != 0)
					return 0;
			}

			return interp.sv_2nv(sv);
		}

		public override string ToString()
		{
			sv_flags f = Flags;

			// A string value wins over a reference, a Null reference gives null, and everything
			// else is formatted by the interpreter.
			if ((f & sv_flags.POK) != 0)
				return PVX;

			if ((f & sv_flags.ROK) != 0)
			{
				long handle = gch();
				if (handle != 0)
					return Convert.ToString(((GCHandle)(IntPtr)handle).Target);
				
				handle = gch("PerlNET::Null");
				if (handle != 0)
					return null;
			}

			return interp.sv_2pv(sv);
		}

		// Conversions methods:
		// SV -> Type (implicit cast no-throw)
		// SV -> nullable Type (implicit cast no-throw)
		// These methods ignore owned.

		public static object ToBoolean(SV sv)
		{
			if (sv == null)
				return false;

			return sv.ToBoolean();
		}

		public static object ToSByte(SV sv)
		{
			if (sv == null)
				return (sbyte)0;

			return (sbyte)sv.ToInt32();
		}

		public static object ToByte(SV sv)
		{
			if (sv == null)
				return (byte)0;

			return (byte)sv.ToInt32();
		}

		public static object ToInt16(SV sv)
		{
			if (sv == null)
				return (short)0;

			return (short)sv.ToInt32();
		}

		public static object ToUInt16(SV sv)
		{
			if (sv == null)
				return (ushort)0;

			return (ushort)sv.ToInt32();
		}

		public static object ToInt32(SV sv)
		{
			if (sv == null)
				return 0;

			return sv.ToInt32();
		}

		public static object ToUInt32(SV sv)
		{
			if (sv == null)
				return (uint)0;

			return (uint)sv.ToInt32();
		}

		public static object ToInt64(SV sv)
		{
			if (sv == null)
				return (long)0;

			return sv.ToInt64();
		}

		public static object ToUInt64(SV sv)
		{
			if (sv == null)
				return (ulong)0;

			return (ulong)sv.ToInt64();
		}

		public static object ToDecimal(SV sv)
		{
			if (sv == null)
				return (decimal)0;

			return sv.ToDecimal();
		}

		public static object ToDouble(SV sv)
		{
			if (sv == null)
				return (double)0;

			return sv.ToDouble();
		}

		public static object ToSingle(SV sv)
		{
			if (sv == null)
				return (float)0;

			return (float)sv.ToDouble();
		}

		public static object ToString(SV sv)
		{
			if (sv == null)
				return null;

			return sv.ToString();
		}

		public static object ToChar(SV sv)
		{
			if (sv == null)
				return (char)0;

			return sv.ToChar();
		}

		public static object ToObject(SV sv)
		{
			if (sv == null)
				return null;

			return sv.ToObject();
		}

		/// <summary>
		/// Each listed primitive and string gets its matching static converter; any other type
		/// falls back to ToObject, for example typeof(ushort) gives ToUInt16.
		/// </summary>
		public static ToObject GetToObjectDelegate(Type t)
		{
			if (t == typeof(string)) return new ToObject(SV.ToString);
			if (t == typeof(int)) return new ToObject(SV.ToInt32);
			if (t == typeof(double)) return new ToObject(SV.ToDouble);
			if (t == typeof(char)) return new ToObject(SV.ToChar);
			if (t == typeof(bool)) return new ToObject(SV.ToBoolean);
			if (t == typeof(sbyte)) return new ToObject(SV.ToSByte);
			if (t == typeof(short)) return new ToObject(SV.ToInt16);
			if (t == typeof(long)) return new ToObject(SV.ToInt64);
			if (t == typeof(decimal)) return new ToObject(SV.ToDecimal);
			if (t == typeof(float)) return new ToObject(SV.ToSingle);
			if (t == typeof(byte)) return new ToObject(SV.ToByte);
			if (t == typeof(ushort)) return new ToObject(SV.ToUInt16);
			if (t == typeof(uint)) return new ToObject(SV.ToUInt32);
			if (t == typeof(ulong)) return new ToObject(SV.ToUInt64);

			return new ToObject(SV.ToObject);
		}

		public static implicit operator string(SV sv)
		{
			// Unlike the static ToString(SV), the operand is not checked for null here.
			return sv.ToString();
		}

		protected unsafe string package
		{
			get
			{
				// The stash pointer sits at offset (4 + 2) * ivsize in the body and must point to
				// a hash, whose body holds the name pointer at (8 + 2) * ivsize.
				SV stash = new SV(this.interp, *(long *)(any + (4 + 2) * ivsize));
				if (stash.Type != sv_type.PVHV)
					throw new ApplicationException("stash is not an HV");

				byte *name_ = stash.any + (8 + 2) * ivsize;
				// The name is read up to its terminating zero byte.
				return new string((sbyte *)*(long *)name_);
			}
		}

		/* .NET API */

		public long Address
		{
			// ToObject passes this raw address to new wrappers of a reference's target.
			get
			{
				return sv;
			}
		}

		public bool IsDerivedFrom(string type)
		{
			if ((Flags & sv_flags.ROK) == 0)
				return false;

			// Object should be the referenced, blessed object.
			SV obj = RV;
			if ((obj.Flags & sv_flags.OBJECT) == 0)
				return false;

			// For the time being, we don't act on the PKG HV.
			String pkg = obj.package;
			// Only an exact package name counts, so a subclass name does not match.
			if (pkg == type)
				return true;

			return false;
		}

		public virtual unsafe void Dump(string indent)
		{
			Console.WriteLine(indent + "SV 0x{0:x} at 0x{1:x}", (long)any, sv);
			if (sv == 0)
				return;
			indent = indent + "  ";

			// Conversion errors are swallowed so the dump goes on, and a disposable result is
			// disposed because ToObject can return an owned wrapper.
			object obj = null;
			try { obj = ToObject(); } catch {};
			String type = obj != null ? obj.GetType().ToString() : "void";
			Console.WriteLine(indent + ".NET " + type);
			if (obj is IDisposable)
				((IDisposable)obj).Dispose();

			Console.WriteLine(indent + "RefCount " + refcount);
			Console.WriteLine(indent + "Type " + Type);

			sv_flags f = Flags;
			Console.WriteLine(indent + "Flags ({0}) 0x{1:x}", f, f);
			if ((f & sv_flags.OBJECT) != 0)
				Console.WriteLine(indent + "CLASS " + package);

			if ((f & sv_flags.POK) != 0)
			{
				Console.WriteLine(indent + "PV  " + PVX);
				Console.WriteLine(indent + "CUR " + CUR);
				Console.WriteLine(indent + "LEN " + LEN);
			}

			if ((f & sv_flags.IOK) != 0)
			{
				if ((f & sv_flags.IVisUV) != 0)
					Console.WriteLine(indent + "UV  " + UVX);
				else
					Console.WriteLine(indent + "IV  " + IVX);
			}

			if ((f & sv_flags.NOK) != 0)
				Console.WriteLine(indent + "NV  " + NVX);

			// References are followed recursively, each level indented two more spaces.
			if ((f & sv_flags.ROK) != 0)
				RV.Dump(indent);
		}

		public void Dump()
		{
			Dump("");
		}
	}

	/// <summary>
	/// Array view whose IList is fixed-size and read-only: only the indexer getter, Count and
	/// enumeration work, and each other member logs and throws NotSupportedException.
	/// </summary>
	public class AV: SV, System.Collections.IList
	{
		public AV(Interpreter interp, long sv, bool owned, bool inc): base(interp, sv, owned, inc)
		{
		}

		public AV(Interpreter interp, long sv, bool owned): base(interp, sv, owned, false)
		{
		}

		public AV(Interpreter interp, long sv): base(interp, sv, false, false)
		{
		}

		/* IList */

		// We don't (and probably won't) support Add/Remove methods.
		public bool IsFixedSize
		{
			get
			{
				return true;
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return true;
			}
		}

		public unsafe object this[int index]
		{
			get
			{
				// Valid indexes run from 0 to CUR inclusive, because CUR holds the fill index, not
				// the length.
				if (index < 0 || index > CUR)
					throw new ArgumentOutOfRangeException();
				
				long *array = (long *)*(long *)any;
				// Each element shares the array's ownership and raises its own count when owned,
				// so a zero element pointer in an owned array throws in the SV constructor.
				return new SV(interp, array[index], owned, owned);
			}

			set
			{
				Interpreter.debug("Item property setting is not supported");
				throw new NotSupportedException();
			}
		}

		public int Add(Object value)
		{
			Interpreter.debug("Add method is not supported");
			throw new NotSupportedException();
		}

		public void Clear()
		{
			Interpreter.debug("Clear method is not supported");
			throw new NotSupportedException();
		}

		public bool Contains(Object value)
		{
			Interpreter.debug("Contains method is not supported");
			throw new NotSupportedException();
		}

		public int IndexOf(Object value)
		{
			Interpreter.debug("IndexOf method is not supported");
			throw new NotSupportedException();
		}

		public void Insert(int index, Object value)
		{
			Interpreter.debug("Insert method is not supported");
			throw new NotSupportedException();
		}

		public void Remove(Object value)
		{
			Interpreter.debug("Remove method is not supported");
			throw new NotSupportedException();
		}

		public void RemoveAt(int index)
		{
			Interpreter.debug("RemoveAt method is not supported");
			throw new NotSupportedException();
		}

		/* ICollection */

		public int Count
		{
			get
			{
				// Fill plus one, so an empty array with a fill of -1 has a Count of 0.
				return CUR + 1;
			}
		}

		public bool IsSynchronized
		{
			get
			{
				return false;
			}
		}

		public Object SyncRoot
		{
			get
			{
				Interpreter.debug("SyncRoot property is not supported");
				throw new NotSupportedException();
			}
		}

		public void CopyTo(Array array, int index)
		{
			Interpreter.debug("CopyTo method is not supported");
			throw new NotSupportedException();
		}

		/* IEnumerable */

		public System.Collections.IEnumerator GetEnumerator()
		{
			return new AV_enumerator(this);
		}

		public override void Dump(string indent)
		{
			base.Dump(indent);
			indent = indent + "  ";
			Console.WriteLine(indent + "FILL " + CUR);
			Console.WriteLine(indent + "MAX  " + LEN);

			for (int i = 0; i < this.Count; i++)
			{
				SV sv = (SV)this[i];
				Console.WriteLine(indent + "[" + i + "]");
				sv.Dump("  " + indent);
			}
		}
	}

	/// <summary>
	/// Steps through an AV by index, reading av.Count on each call, so the bounds follow the
	/// array's current fill.
	/// </summary>
	public class AV_enumerator: System.Collections.IEnumerator
	{
		AV av;
		int index;	/* < 0 means unstarted */

		public AV_enumerator(AV av)
		{
			this.av = av;
			Reset();
		}

		public Object Current
		{
			get
			{
				if (index < 0 || index >= av.Count)
					throw new InvalidOperationException();

				return av[index];
			}
		}

		public bool MoveNext()
		{
			// Incremented before the test: with Count 2, calls give true for 0 and 1, then false
			// at 2.
			return (++index) < av.Count;
		}

		public void Reset()
		{
			index = -1;
		}
	}

	/// <summary>
	/// Operations called on raw value addresses; each takes a ref long e, and those returning
	/// Object also take a ref int rt, both written by the implementation.
	/// </summary>
	public interface IInterpreter
	{
		// sv_dump()
		void svdump(long ptr, ref long e);

		void gch_free(long o_, ref long e);

		long extract_target(long o_, ref long e);

		// Extract Main::ARGV as AV
		Object argv(long perl, ref int rt);

// BOOLEAN

		// SvTRUE() => bool
		int boolify(long o_, ref long e);

		// SvNV() => double
		double numify(long o_, ref long e);

		// SvPV() => string
		string stringify(long o_, ref long e);

// ARRAY

		// av_len+1 => integer
		int array_fetchsize(long o_, ref long e);

		// av_fetch() => .NET object
		Object array_fetch(long o_, int i, ref long e, ref int rt);

		// rv2av() & av_store()
		void array_store(long o_, int i, long v_, ref long e);

// INSTANCE or CLASS PROPERTY

		// hv_fetch() => .NET object
		Object prop_fetch(long o_, long prop_name_, ref long e, ref int rt);

		// hv_store()
		void prop_store(long o_, long prop_name_, long value_, ref long e);

		Object prop_fetch_static(long x, long klass_, long prop_name_, ref long e, ref int rt);

		void prop_store_static(long x, long klass_, long prop_name_, long value_, ref long e);

// ENUM properties

		Object enumeration(long o_, ref long e, ref int rt);

		Object enum_value(long x, long klass_, long name_, ref long e, ref int rt);

// STATIC

		Object @typeof(long x, long klass_, ref long e, ref int rt);

// NEW

		Object mkarray(long x, long basetype_, long dims_, long values_, ref long e, ref int rt);

// ctor

		Object ctor(long x, long klass_, long args_, ref long e, ref int rt);

// call

		Object call(long x, long o_, long method_, long args_, ref long e, ref int rt);

		Object call_static(long x, long klass_, long method_, long args_, ref long e, ref int rt);
	}

/* .NET CLR delegates */
	public delegate Object ToObject(SV sv);
}
