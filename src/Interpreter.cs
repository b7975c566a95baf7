/*
 * Connects a .NET host to an embedded Perl interpreter held in a native library. Calls go both
 * ways. Managed code drives Perl by evaluating strings, pushing arguments and calling subs. The
 * native side calls back through the public callback methods to reach .NET types, objects,
 * properties and indexers. .NET objects cross over as GCHandle addresses carried in longs, and
 * Perl values come back wrapped in SV. Each callback reports failure by storing a handle to the
 * caught exception in its `e` argument instead of throwing.
 */
namespace PerlRuntime
{
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

	/// <summary>
	/// Exposes no generated class interface to COM, so the native side reaches these methods only
	/// through IInterpreter, which is passed to create.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public class Interpreter : IInterpreter {
		/// <summary>
		/// Caches full type names resolved across all loaded assemblies; a name stored with a null
		/// value marks a name already searched and not found.
		/// </summary>
		private Hashtable globaltypes = new Hashtable();
		/// <summary>
		/// Maps a Perl package name to its own Hashtable of short type name to Type, filled by
		/// namespace lookups.
		/// </summary>
		private Hashtable packagetypes = new Hashtable();
		/// <summary>
		/// Maps a Perl package name to the namespace prefixes returned for it by
		/// PerlNET::_namespaces.
		/// </summary>
		private Hashtable namespaces = new Hashtable();
		/// <summary>
		/// Library name used by every DllImport below.
		/// </summary>
		private const String PerlNH = "Perl58NH920_64";

		public bool IsAlive { get { return perl!=0; } }

		[DllImport("kernel32",EntryPoint="OutputDebugString")]
		public static extern void debug(String message);

		/// <summary>
		/// Builds the native interpreter; exitstatus goes in and out by reference, and the
		/// interface lets native code call back into this object while it is being built.
		/// </summary>
		[DllImport(PerlNH)] private static extern long create([MarshalAs(UnmanagedType.Interface)] IInterpreter interp, bool debug, String filename, String progname, String check, long paperl, ref int exitstatus);
		[DllImport(PerlNH)] private static extern void destroy(long perl);
		[DllImport(PerlNH)] private static extern void eval(long perl, String cmd, out long err);
		[DllImport(PerlNH)] private static extern long newobj(long perl, String package, long weak, bool mixed);
		[DllImport(PerlNH)] private static extern void callvoid(long perl, bool method, String sub, out long err);
		[DllImport(PerlNH)] private static extern long callobj(long perl, bool method, String sub, out long err);
		[DllImport(PerlNH)] private static extern long callarray(long perl, bool method, String sub, bool wantarray, out long err);

		/// <summary>
		/// Argument stack helpers; pushmark is called before the pushes that make up one call's
		/// argument list.
		/// </summary>
		[DllImport(PerlNH)] private static extern void pushmark(long perl);
		[DllImport(PerlNH)] private static extern void pushstr(long perl, [MarshalAs(UnmanagedType.BStr)] String s);
		[DllImport(PerlNH)] private static extern void pushgch(long perl, long i);
		[DllImport(PerlNH)] private static extern void pushsv(long perl, long sv);
		[DllImport(PerlNH)] private static extern void pushnull(long perl);
		[DllImport(PerlNH)] private static extern void pushBoolean(long perl, bool b);
		[DllImport(PerlNH)] private static extern void pushChar(long perl, int ch);
		[DllImport(PerlNH)] private static extern void pushDouble(long perl, double d);
		[DllImport(PerlNH)] private static extern void pushSingle(long perl, float f);
		[DllImport(PerlNH)] private static extern void pushSByte(long perl, sbyte b);
		[DllImport(PerlNH)] private static extern void pushInt16(long perl, short i);
		[DllImport(PerlNH)] private static extern void pushInt32(long perl, int i);
		[DllImport(PerlNH)] private static extern void pushInt64(long perl, long i);
		[DllImport(PerlNH)] private static extern void pushByte(long perl, byte b);
		[DllImport(PerlNH)] private static extern void pushUInt16(long perl, ushort i);
		[DllImport(PerlNH)] private static extern void pushUInt32(long perl, uint i);
		[DllImport(PerlNH)] private static extern void pushUInt64(long perl, ulong i);
		[DllImport(PerlNH)] private static extern void pushDecimal(long perl, Decimal d);

		/// <summary>
		/// Conversions that read a Perl value at a native address into .NET primitives.
		/// </summary>
		[DllImport(PerlNH)] private static extern void decref(long perl, long sv);
		[DllImport(PerlNH)] private static extern bool sv_2bool_(long perl, long sv);
		[DllImport(PerlNH)] private static extern long sv_2iv_(long perl, long sv);
		[DllImport(PerlNH)] private static extern double sv_2nv_(long perl, long sv);
		[DllImport(PerlNH)] [return: MarshalAs(UnmanagedType.BStr)]
		private static extern String sv_2pv_(long perl, long sv);
		[DllImport(PerlNH)] private static extern long sv_2i64_(long perl, long sv);

		/// <summary>
		/// Native interpreter address; zero means none exists or it has been destroyed.
		/// </summary>
		private long perl = 0;
		private String filename;
		private String [] args;

		/// <summary>
		/// Hands this instance out through interp before create runs, so the caller's reference is
		/// already set while native code calls back into it during construction.
		/// </summary>
		public Interpreter(ref Interpreter interp, String [] args, bool debug) {
			filename = Assembly.GetCallingAssembly().Location;
			String progname = Environment.GetCommandLineArgs()[0];
			interp = this;
			this.args = args;
			int exitstatus = 0;
			// "--err2out" sends stderr to stdout and passes 1 into create as the starting exit
			// status.
			if (null!=args) {
				foreach (String arg in args) {
					if (arg == "--err2out") {
						Console.SetError(Console.Out);
						exitstatus = 1;
					}
				}
			}
			// The only place in this class that makes perl nonzero is argv, so the check below
			// relies on native code calling argv back during create.
			create(this,debug,filename,progname,null,0,ref exitstatus);
			Environment.ExitCode = exitstatus;
			// A status of 254 from create ends the process at once with that code.
			if (exitstatus == 254) Environment.Exit(exitstatus);
			if (0==perl) throw new ApplicationException("Couldn't create Perl interpreter");
			// Destroys the interpreter when the process exits.
			AppDomain.CurrentDomain.ProcessExit += new EventHandler(ProcessExit);
		}

		/// <summary>
		/// Locks so teardown does not overlap other code locking this instance, and zeroes perl so
		/// IsAlive turns false.
		/// </summary>
		private void ProcessExit(Object sender, EventArgs e) {
			lock(this) {
				destroy(perl);
				perl = 0;
			}
		}

		/// <summary>
		/// Turns a native error value into an Exception, or null when err is 0; a .NET exception
		/// passed through Perl comes back as itself.
		/// </summary>
		private Exception exception(long err) {
			if (0==err) return null;

			Object o = newSV(err).ToObject();
			if (o is Exception) return (Exception)o;

			String message = o.ToString();
			String stacktrace = "";
			Match m = Regex.Match(message,"^(.*) at ([^\\n]+) line (\\d+)\\.?$",RegexOptions.Singleline);
			if (m.Success) {
				message = m.Groups[1].Value;
				stacktrace = "   at unknown in "+m.Groups[2]+":line "+m.Groups[3];
			}

			return new PerlException(message,stacktrace);
		}

		/// <summary>
		/// Throwing form; the overload below hands back the exception instead.
		/// </summary>
		public void eval(String cmd) {
			long err;
			eval(perl,cmd,out err);
			if (0!=err) throw exception(err);
		}

		public void eval(String cmd, out Exception e) {
			long err;
			eval(perl,cmd,out err);
			e = exception(err);
		}


		/// <summary>
		/// Allocates a GCHandle to the WeakReference and passes its address; extract_target later
		/// frees that handle.
		/// </summary>
		public SV newobj(String package, WeakReference weak, bool mixed) {
			return new SV(this,newobj(perl,package,(long)GCHandle.ToIntPtr(GCHandle.Alloc(weak)),mixed),true);
		}

		public void callvoid(bool method, String sub, out Exception e) {
			long err;
			callvoid(perl,method,sub,out err);
			e = exception(err);
		}

		/// <summary>
		/// Calls a sub expected to return an object derived from type; a missing or mistyped result
		/// is logged to the debugger and gives null, not an exception.
		/// </summary>
		public SV callsv(bool method, String sub, String type, out Exception e) {
			long err;
			long sv = callobj(perl,method,sub,out err);
			e = exception(err);
			if (null!=e) return null;
			if (0==sv) { debug("***ALERT*** Method "+sub+" didn't return an object"+new System.Diagnostics.StackTrace()); return null; }
			SV o = new SV(this,sv,true);
			// A result of the wrong type is disposed here, because the caller gets null and never
			// sees it.
			if (o.IsDerivedFrom(type)) return o;

			o.Dispose();
			debug("***ALERT*** Method "+sub+" didn't return an object of type "+type);

			return null;
		}

		/// <summary>
		/// Unlike callsv, does no type check and writes no debug message when nothing is returned.
		/// </summary>
		public SV callobj(bool method, String sub, out Exception e) {
			long err;
			long sv = callobj(perl,method,sub,out err);
			e = exception(err);
			if (0==sv || null!=e) return null;
			return new SV(this,sv,true);
		}

		/// <summary>
		/// Converts a Perl array value into a .NET array of type t, element by element. A non-AV
		/// value is cast to Array as it stands.
		/// </summary>
		private Object ToArray(Type t, Object o) {
			if (null==o) return null;
			if (o is SV) o = ((SV)o).ToObject();
			if (!(o is AV)) return (Array)o;

			AV av = (AV)o;
			int size = av.Count;
			if (size<0) return null;

			Type baseType = t.GetElementType();
			Array retv = Array.CreateInstance(baseType,size);

			// Nested array element types recurse through ToArray, so a delegate is only fetched
			// for scalar element types.
			ToObject toObject = baseType.IsArray ? null : SV.GetToObjectDelegate(baseType);
			bool isEnum = baseType.IsSubclassOf(typeof(Enum));

			for (int i=0; i<size; i++) {
				SV sv = (SV)av[i];
				// Enum elements are passed through convert, e.g. a Perl string "Red" becomes the
				// matching member of the enum element type.
				Object arrayo = baseType.IsArray ? ToArray(baseType,sv.ToObject()) : toObject(sv);
				if (isEnum) arrayo = convert(baseType,arrayo);
				retv.SetValue(arrayo,i);
			}
			return retv;
		}

		/// <summary>
		/// Returns the list result as an array of type t. A zero result gives an empty array in
		/// list context and null otherwise.
		/// </summary>
		public Object callarray(bool method, String sub, bool wantarray, out Exception e, Type t) {
			long err;
			long av = callarray(perl,method,sub,wantarray,out err);
			e = exception(err);
			if (null!=e) return null;
			if (0==av) return wantarray ? Array.CreateInstance(t.GetElementType(),0) : null;
			SV o = new SV(this,av,true);
			// The temporary SV is disposed whether or not the conversion throws.
			try {
				return ToArray(t,o);
			} finally {
				if (null!=o) o.Dispose();
			}
		}

		public void pushmark() { pushmark(perl); }
		public void pushstr(String s) { pushstr(perl,s); }

		/// <summary>
		/// Pushes one argument, picking the typed push by the runtime type. SV values go by their
		/// native address. Any other object goes as a new GCHandle that stays allocated until
		/// something frees it; gch_free is this class's method for that.
		/// </summary>
		public void pushobj(Object o) {
			if (o==null) { pushnull(perl); return; }
			if (o is String) pushstr(perl,Convert.ToString(o)); 
			else if (o is bool) pushBoolean(perl,(bool)o); 
			else if (o is char) pushChar(perl,Convert.ToInt32(o));
			else if (o is sbyte) pushSByte(perl,(sbyte)o);
			else if (o is Int16) pushInt16(perl,(Int16)o);
			else if (o is Int32) pushInt32(perl,(Int32)o);
			else if (o is Int64) pushInt64(perl,(Int64)o);
			else if (o is byte) pushByte(perl,(byte)o);
			else if (o is UInt16) pushUInt16(perl,(UInt16)o);
			else if (o is UInt32) pushUInt32(perl,(UInt32)o);
			else if (o is UInt64) pushUInt64(perl,(UInt64)o);
			else if (o is double) pushDouble(perl,(double)o);
			else if (o is float) pushSingle(perl,(float)o);
			else if (o is decimal) pushDecimal(perl,(decimal)o);
			else if (o is SV) pushsv(perl,((SV)o).Address);
			else pushgch(perl,(long)GCHandle.ToIntPtr(GCHandle.Alloc(o)));
		}

		/// <summary>
		/// Releasing address 0 is treated as a double free: it is logged to the debugger and
		/// thrown.
		/// </summary>
		public void decref(long sv) { 
			if (0==sv) { debug("***ERROR*** Freeing already freed SV"+new System.Diagnostics.StackTrace()); throw new ApplicationException("Freeing already freed SV"); }
			decref(perl,sv); 
		}
		public bool sv_2bool(long sv) { return sv_2bool_(perl,sv); }
		public long sv_2iv(long sv) { return sv_2iv_(perl,sv); }
		public double sv_2nv(long sv) { return sv_2nv_(perl,sv); }
		public String sv_2pv(long sv) { return sv_2pv_(perl,sv); }
		public long sv_2i64(long sv) { return sv_2i64_(perl,sv); }
		public SV newSV(long sv) { return new SV(this,sv); }

		/// <summary>
		/// Coerces o to type t. Enums are first reduced to their underlying integer. Enum targets
		/// parse strings or convert numbers, with null becoming 0. Other IConvertible values go
		/// through Convert.ChangeType, and anything else is returned unchanged.
		/// </summary>
		public static Object convert(Type t, Object o) {
			if (t.IsInstanceOfType(o)) return o;
			if (o is Enum) o = Convert.ChangeType(o,Enum.GetUnderlyingType(o.GetType()));
			if (t.IsSubclassOf(typeof(Enum)))
				return (o is String) ? Enum.Parse(t,(String)o) : Enum.ToObject(t,o==null ? (Object)0 : o);
			else if (!t.Equals(o) && o is IConvertible)
				return Convert.ChangeType(o,t);
			else
				return o;
		}

		/// <summary>
		/// Prepares a callback return value. Null, strings and the listed primitives go back as
		/// they are. Anything else becomes a GCHandle address with rt set to 1.
		/// </summary>
		private Object wrap(Object o, ref int rt) {
			if (null==o) return null;
			if (o is String) return o;
			else if (o is ValueType) {
				if (o is sbyte || o is short || o is int || o is long ||
					o is byte || o is ushort || o is uint || o is ulong ||
					o is float || o is double || o is decimal || o is bool)
					return o;
				// A char is sent as its UInt16 code, with rt set to 1 like a handle.
				if (o is char) { rt=1; return Convert.ToUInt16((char)o); }
			}
			// Structs, enums and reference objects all reach here; the handle is allocated and
			// left for the native side to release.
			rt=1; return (long)GCHandle.ToIntPtr(GCHandle.Alloc(o));
		}

		/// <summary>
		/// Gives Perl truth for a .NET object. Null, numeric zero, false, "" and "0" are false. A
		/// collection returns its Count, and another enumerable is true if it yields one item. Any
		/// other reference object is true.
		/// </summary>
		public int boolify(long o_) {
			Object o = GCHandle.FromIntPtr((IntPtr)o_).Target;
			if (null==o) return 0;
			if (o is System.ValueType) {
				if (o is bool) return ((bool)o)?1:0; 
				if (o is double || o is float) return Convert.ToDouble(o)==0 ? 0 : 1;
				if (o is byte || o is short || o is ushort || o is int) return Convert.ToInt32(o)==0 ? 0 : 1; 
				if (o is uint) return ((uint)o)==0 ? 0 : 1;
				if (o is long) return ((long)o)==0 ? 0 : 1; 
				if (o is ulong) return ((ulong)o)==0 ? 0 : 1;
				if (o is decimal) return ((decimal)o)==new decimal(0) ? 0 : 1;
				if (o is char) return ((char)o)==0 ? 0 : 1;
				throw new ApplicationException("boolify valuetype "+o.GetType()+" not implemented");
			}
			if (o is String) {
				String s = (String)o;
				// Matches Perl's rule that the one-character string "0" is false.
				return (0==s.Length) ? 0 : ((1==s.Length && '0'==s[0]) ? 0 : 1);
			} else if (o is System.Text.StringBuilder) {
				System.Text.StringBuilder sb = (System.Text.StringBuilder)o;
				return (0==sb.Length) ? 0 : ((1==sb.Length && '0'==sb[0]) ? 0 : 1);
			} else if (o is System.Collections.ICollection) {
				// Returns the Count itself, so a collection of three gives 3, not 1.
				return ((System.Collections.ICollection)o).Count;
			} else if (o is System.Collections.IEnumerable) {
				return ((System.Collections.IEnumerable)o).GetEnumerator().MoveNext() ? 1 : 0;
			} else
				return 1;
		}

		/// <summary>
		/// Callback form: value types boolify does not handle throw, and the exception is stored in
		/// e with 0 returned.
		/// </summary>
		public int boolify(long o_, ref long e) {
			try {
				return boolify(o_); 
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
				return 0;
			}
		}

		/// <summary>
		/// Converts the handle's target with convert, so strings parse through Convert.ChangeType
		/// and a failure is reported through e.
		/// </summary>
		public double numify(long o_, ref long e) {
			try {
				Object o = GCHandle.FromIntPtr((IntPtr)o_).Target;
				return (double)convert(typeof(double),o);
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
				return 0.0;
			}
		}

		/// <summary>
		/// A null target makes ToString throw, which is reported through e with null returned.
		/// </summary>
		public String stringify(long o_, ref long e) {
			try {
				Object o = GCHandle.FromIntPtr((IntPtr)o_).Target;
				return o.ToString();
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
				return null;
			}
		}

		/// <summary>
		/// Resolves a type name for Perl and returns the Type object itself as a handle.
		/// </summary>
		public Object @typeof(long x, long klass_, ref long e, ref int rt) {
			try {
				return wrap(GetType(x,klass_),ref rt);
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
				return null;
			}
		}

		/// <summary>
		/// Resolves a class name in three stages. It first tries the full name in every loaded
		/// assembly, using the globaltypes cache. For a name without a dot, it then tries the
		/// package cache. Finally it prefixes each namespace registered for package x and searches
		/// the assemblies again. If none match, it throws.
		/// </summary>
		private Type GetType(long x, String klass) {
			Type t = (Type)globaltypes[klass];
			if (null!=t) return t;
			// Only unknown names scan the assemblies; a cached null skips the scan but still
			// allows the namespace search below.
			if (!globaltypes.Contains(klass)) {
				foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies()) {
					t = asm.GetType(klass,false,false);
					if (null!=t) { globaltypes[klass] = t; return t; }
				}
				globaltypes[klass] = null;
			}
			// x is the Perl package whose namespace list applies to unqualified names.
			if (-1==klass.IndexOf('.')) {
				String package = (String)newSV(x);
				Hashtable pt = (Hashtable)packagetypes[package];
				if (null!=pt) { t = (Type)pt[klass]; if (null!=t) return t; }
				String [] ns = (String [])namespaces[package];
				// Asks Perl once for the package's namespaces, '|'-separated. An empty answer
				// leaves no entry, so the call is repeated on later lookups.
				if (null==ns && !namespaces.Contains(package)) {
					pushmark(perl); pushsv(perl,x);
					Exception e;
					SV o = this.callobj(false,"PerlNET::_namespaces",out e);
					try {
						if (null!=e) throw e;
						String space = o.ToString();
						if (null!=space && space.Length>0)
							namespaces[package] = ns = space.Split(new Char [] {'|'});
					} finally {
						if (null!=o) o.Dispose();
					}
				}
				// Tries the prefixes in order, e.g. "System|System.IO" with "File" tries
				// System.File, then System.IO.File, and caches the first hit for the package.
				if (null!=ns) {
					foreach (String nsp in ns) {
						String long_klass = nsp + '.' + klass;
						foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies()) {
							t = asm.GetType(long_klass,false,false);
							if (null!=t) {
								if (null==pt) packagetypes[package] = pt = new Hashtable();
								pt[klass] = t;
								return t;
							}
						}
					}
				}
			}
			throw new ApplicationException("Can't locate type "+klass);
		}

		private Type GetType(long x, long klass_)
		{ return GetType(x,(String)newSV(klass_)); }

		/// <summary>
		/// Formats parameter types for error messages, e.g. "(System.Int32, System.String)".
		/// </summary>
		private String param_list(Type [] types) {
			String param_list = "";
			foreach (Type tt in types) {
				if (param_list.Length>0) param_list += ", ";
				param_list += tt.FullName;
			}
			return "("+param_list+")";
		}

		/// <summary>
		/// Builds an array of the named element type with the given dimensions and fills it from a
		/// flat Perl list. IConvertible values are converted to the element type.
		/// </summary>
		public Object mkarray(long x, long basetype_, long dims_, long values_, ref long e, ref int rt) {
			try {
				Type tt = GetType(x,basetype_);
				AV dims = (AV)newSV(dims_).RV;
				AV values = (AV)newSV(values_).RV;
				int [] d = new int [dims.Count];
				for (int i=0; i<dims.Count; i++) {
					d[i] = ((SV)dims[i]).ToInt32();
				}
				// Array.CreateInstance throws for negative sizes; the outer catch returns that
				// through e.
				Array retv = Array.CreateInstance(tt,d);
				int [] pos = new int [d.Length];
				foreach (SV sv in values) {
					Object o = sv.ToObject();
					if (o is IConvertible) o = convert(tt,o);
					retv.SetValue(o,pos);
					// Advances pos like an odometer with the last index fastest, so dimensions
					// {2,3} fill (0,0),(0,1),(0,2),(1,0) and on.
					for (int i=pos.Length-1; i>=0; i--) {
						++pos[i];
						if (pos[i]>=d[i]) {
							pos[i] = 0;
						} else break;
					}
				}
				return wrap(retv,ref rt);
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
				return null;
			}
		}

		/// <summary>
		/// Unpacks Perl arguments into values plus types for overload lookup.
		/// </summary>
		private Object [] objects_from_av(long args_, out Type [] types) {
			AV args = (AV)newSV(args_).RV;
			Object [] retv = new Object [args.Count];
			types = new Type [args.Count];
			for (int i=0; i<retv.Length; i++) {
				SV sv = (SV)args[i];
				// A typed null carries its declared type, so overload resolution can still pick a
				// reference parameter while null is passed; an untyped null is matched as Object.
				types[i] = sv.GetNullType();
				if (types[i]==null) {
					retv[i] = sv.ToObject();
					types[i] = (null==retv[i]) ? typeof(Object) : retv[i].GetType();
				} else retv[i] = null;
			}
			return retv;
		}

		/// <summary>
		/// Constructs an instance by matching the argument types exactly against a public
		/// constructor. Delegate types without such a match are built from a target and a method
		/// name.
		/// </summary>
		public Object ctor(long x, long klass_, long args_, ref long e, ref int rt) {
			try {
				String klass = (String)newSV(klass_);
				Type t = GetType(x,klass);
				Type [] types;
				Object [] args = objects_from_av(args_,out types);
				ConstructorInfo m = t.GetConstructor(types);
				if (null!=m) {
					try {
						return wrap(m.Invoke(args),ref rt);
					} catch (TargetInvocationException ti) {
						e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ti.InnerException));
						return null;
					}
				} else if (t.IsSubclassOf(typeof(System.Delegate))) {
					// For delegates, the first argument is the target object and the second the
					// method name.
					String method = (String)args[1];
					return wrap(Delegate.CreateDelegate(t,args[0],method),ref rt);
				} else {
					// No match is reported as an exception through e, naming the signature that
					// was tried.
					String method = klass + param_list(types);
					e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(new ApplicationException("No constructor for "+method+" found")));
					return null;
				}
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
				return null;
			}
		} 

		/// <summary>
		/// Invokes a method on o, or a static method when o is null. Public and non-public members
		/// are both searched. The exception thrown by the invoked method is reported, not the
		/// reflection wrapper.
		/// </summary>
		private Object call(Object o, Type t, long method_,
			long args_, ref long e, ref int rt)
		{
			try {
				String method = (String)newSV(method_);
				Type [] types;
				Object [] args = objects_from_av(args_,out types);
				BindingFlags bf = BindingFlags.Public | BindingFlags.NonPublic;
				bf |= (o==null) ? BindingFlags.Static : BindingFlags.Instance;
				MethodInfo m = t.GetMethod(method,bf,null,types,null);
				if (null!=m) {
					try {
						Object retv = m.Invoke(o,args);
						return wrap(retv,ref rt);
					} catch (TargetInvocationException ti) {
						e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ti.InnerException));
						return null;
					}
				} else if (null==args || 0==args.Length) {
					// With no arguments, a name that is not a method is read as a property or
					// field, so Perl can call obj->Name for a value.
					PropertyInfo pi = t.GetProperty(method,bf);
					if (null!=pi) return wrap(pi.GetValue(o,null),ref rt);
					FieldInfo fi = t.GetField(method,bf);
					if (null!=fi) return wrap(fi.GetValue(o),ref rt);
				}
				// The message says "public", though non-public members are also searched.
				method += param_list(types);
				String s = (o==null) ? "static " : "";
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(new ApplicationException("Can't locate public "+s+"method "+method+" for "+t.FullName)));
				return null;
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
				return null;
			}
		}

		/// <summary>
		/// Static counterpart of call, with the type resolved by name in package x.
		/// </summary>
		public Object call_static(long x, long klass_, long method_,
			long args_, ref long e, ref int rt)
		{
			try {
				Type t = GetType(x,klass_);
				return call(null,t,method_,args_,ref e,ref rt);
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
				return null;
			}
		}

		/// <summary>
		/// Returns the enum member parsed from its name, e.g. "Friday" on DayOfWeek.
		/// </summary>
		public Object enum_value(long x, long klass_, long name_, ref long e, ref int rt) {
			try {
				Type t = GetType(x,klass_);
				return wrap(Enum.Parse(t,(String)newSV(name_)),ref rt);
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
				return null;
			}
		}

		/// <summary>
		/// Instance call on the handle's target; a null target throws and is reported through e.
		/// </summary>
		public Object call(long x, long o_, long method_,
			long args_, ref long e, ref int rt)
		{
			try {
				Object o = GCHandle.FromIntPtr((IntPtr)o_).Target;
				return call(o,o.GetType(),method_,args_,ref e,ref rt);
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
				return null;
			}
		}

		/// <summary>
		/// Reads a property first and then a field of that name. It is static when o is null and
		/// instance otherwise.
		/// </summary>
		private Object prop_fetch(Object o, Type t, String prop_name,
			ref long e, ref int rt)
		{
			try {
				BindingFlags bf = BindingFlags.Public | BindingFlags.NonPublic;
				bf |= (o==null) ? BindingFlags.Static : BindingFlags.Instance;
				PropertyInfo pi = t.GetProperty(prop_name,bf);
				if (null!=pi) return wrap(pi.GetValue(o,null),ref rt);
				FieldInfo fi = t.GetField(prop_name,bf);
				if (null!=fi) return wrap(fi.GetValue(o),ref rt);
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(new ApplicationException("Can't locate any property or field called '"+prop_name+"' for "+t.FullName)));
				return null;
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
				return null;
			}
		}

		public Object prop_fetch(long o_, long prop_name_, ref long e, ref int rt) {
			try {
				Object o = GCHandle.FromIntPtr((IntPtr)o_).Target;
				return prop_fetch(o,o.GetType(),(String)newSV(prop_name_),ref e,ref rt);
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
				return null;
			}
		}

		public Object prop_fetch_static(long x, long klass_, long prop_name_, ref long e, ref int rt) {
			try {
				Type t = GetType(x,klass_);
				return prop_fetch(null,t,(String)newSV(prop_name_),ref e,ref rt);
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
				return null;
			}
		}

		/// <summary>
		/// Writes a Perl value into a property or field, converting it first to the member's
		/// declared type.
		/// </summary>
		private void prop_store(Object o, Type t, String prop_name, long value_, ref long e) {
			try {
				SV value = newSV(value_);
				BindingFlags bf = BindingFlags.Public | BindingFlags.NonPublic;
				bf |= (o==null) ? BindingFlags.Static : BindingFlags.Instance;
				PropertyInfo pi = t.GetProperty(prop_name,bf);
				if (null!=pi) {
					// The delegate turns the SV into a .NET value for that type, and convert then
					// handles enums and numeric widening.
					ToObject toObject = SV.GetToObjectDelegate(pi.PropertyType);
					pi.SetValue(o,convert(pi.PropertyType,toObject(value)),null);
					return;
				}
				FieldInfo fi = t.GetField(prop_name,bf);
				if (null!=fi) {
					ToObject toObject = SV.GetToObjectDelegate(fi.FieldType);
					fi.SetValue(o,convert(fi.FieldType,toObject(value)));
					return;
				}
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(new ApplicationException("Can't locate any property or field called '"+prop_name+"' for "+t.FullName)));
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
			}
		}

		public void prop_store(long o_, long prop_name_, long value_, ref long e) {
			try {
				Object o = GCHandle.FromIntPtr((IntPtr)o_).Target;
				prop_store(o,o.GetType(),(String)newSV(prop_name_),value_,ref e);
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
			}
		}

		public void prop_store_static(long x, long klass_, long prop_name_, long value_, ref long e) {
			try {
				Type t = GetType(x,klass_);
				prop_store(null,t,(String)newSV(prop_name_),value_,ref e);
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
			}
		}

		/// <summary>
		/// Picks the first default member that is a property with exactly one index parameter, i.e.
		/// a single-key indexer.
		/// </summary>
		private PropertyInfo GetIndexer(Object o)
		{
			MemberInfo [] members = o.GetType().GetDefaultMembers();
			foreach (MemberInfo member in members) {
				if (!(member is PropertyInfo)) continue;
				ParameterInfo [] p = ((PropertyInfo)member).GetIndexParameters();
				if (p.Length==1) return (PropertyInfo)member;
			}
			throw new ApplicationException("Can't locate indexer for "+o.GetType().FullName);
		}

		/// <summary>
		/// Size for a Perl array view: ICollection.Count if available, otherwise a Length property
		/// or field; if the lookup returns null, the size is 0.
		/// </summary>
		public int array_fetchsize(long o_, ref long e) {
			try {
				Object o = GCHandle.FromIntPtr((IntPtr)o_).Target;
				if (o is System.Collections.ICollection)
					return ((System.Collections.ICollection)o).Count;
				int rt = 0;
				return (int)(prop_fetch(o,o.GetType(),"Length",ref e,ref rt) ?? 0);
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
				return 0;
			}
		}

		/// <summary>
		/// Reads element i from a .NET array or through the object's single-key indexer.
		/// </summary>
		public Object array_fetch(long o_, int i, ref long e, ref int rt) {
			try {
				Object o = GCHandle.FromIntPtr((IntPtr)o_).Target;
				if (o is Array) {
					return wrap(((Array)o).GetValue(i),ref rt);
				} else { 
					PropertyInfo p = GetIndexer(o);
					return wrap(p.GetValue(o,new Object [] { i }),ref rt);
				}
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
				return null;
			}
		}

		/// <summary>
		/// Stores into element i. Arrays take the delegate's result directly, while indexers also
		/// pass it through convert.
		/// </summary>
		public void array_store(long o_, int i, long v_, ref long e) {
			try {
				Object o = GCHandle.FromIntPtr((IntPtr)o_).Target;
				SV value = newSV(v_);
				ToObject toObject;
				if (o is Array) {
					Array array = (Array)o;
					toObject = SV.GetToObjectDelegate(array.GetType().GetElementType());
					array.SetValue(toObject(value),i);
					return;
				}
				PropertyInfo pi = GetIndexer(o);
				toObject = SV.GetToObjectDelegate(pi.PropertyType);
				pi.SetValue(o,convert(pi.PropertyType,toObject(value)),new Object [] { i });
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
			}
		}

		/// <summary>
		/// Gives Perl something to iterate. Arrays and ArrayLists are passed as they are, other
		/// collections and enumerables are copied into an ArrayList, and any other object becomes a
		/// one-element array.
		/// </summary>
		public Object enumeration(long o_, ref long e, ref int rt) {
			try {
				Object  o = GCHandle.FromIntPtr((IntPtr)o_).Target;
				if (o is Array || o is System.Collections.ArrayList)
					return wrap(o,ref rt);
				else if (o is System.Collections.ICollection)
					return wrap(new System.Collections.ArrayList((System.Collections.ICollection)o),ref rt);
				else if (o is System.Collections.IEnumerable) {
					System.Collections.ArrayList a = new System.Collections.ArrayList();
					System.Collections.IEnumerator iter = ((System.Collections.IEnumerable)o).GetEnumerator();
					while (iter.MoveNext())
						a.Add(iter.Current);
					return wrap(a,ref rt);
				} else
					return wrap(new Object [] { o },ref rt);
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
				return null;
			}
		}

		/// <summary>
		/// Releases a handle created by wrap, pushobj or one of the error paths.
		/// </summary>
		public void gch_free(long o_, ref long e) {
			try {
				GCHandle gch = GCHandle.FromIntPtr((IntPtr)o_);
				gch.Free();
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
			}
		}

		/// <summary>
		/// Consumes a handle to a WeakReference such as the one newobj allocates. It frees that
		/// handle and returns a new strong handle to the target if it is still alive, or 0
		/// otherwise.
		/// </summary>
		public long extract_target(long o_, ref long e) {
			try {
				GCHandle gch = GCHandle.FromIntPtr((IntPtr)o_);
				WeakReference wr = (WeakReference)gch.Target;
				gch.Free();
				if (wr.IsAlive)
					return (long)GCHandle.ToIntPtr(GCHandle.Alloc(wr.Target));
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
			}
			return 0;
		}

		/// <summary>
		/// Called by native code with its interpreter address; the first call stores it, and this
		/// is the only place in this class where perl is set to a nonzero value.
		/// </summary>
		public Object argv(long perl, ref int rt) {
			if (0==this.perl) this.perl = perl;
			return wrap(args,ref rt);
		}

		/// <summary>
		/// Prints the Perl value at ptr through SV.Dump; failures are reported through e.
		/// </summary>
		public void svdump(long ptr, ref long e) {
			try {
				newSV(ptr).Dump();
			} catch (Exception ex) {
				e=(long)GCHandle.ToIntPtr(GCHandle.Alloc(ex));
			}
		}
	}
}
