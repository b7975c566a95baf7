/*
 * Tests the PerlNET functions that Perl code calls to reach .NET. Each fact evaluates a line of
 * Perl in the shared interpreter and compares the value that Perl.Value converts back. Sample
 * gives those calls private, static, enum-typed, throwing and iterator members to reach. Error
 * runs code through the eval overload that reports the exception through out instead of throwing,
 * so failures are checked by their message text. All tests share one interpreter and its globals,
 * such as $main::a and $main::freed.
 */
using System;
using System.Collections;
using System.Text;
using PerlRuntime;
using Xunit;

// What Perl code reaches in .NET through Sample's members
public class Sample {
	/// <summary>
	/// Private, yet call_static reads it by name, falling back to this field when no method called
	/// count exists; it gives 3.
	/// </summary>
	static int count = 3;
	/// <summary>
	/// Private instance field that prop_fetch still reads, giving 7.
	/// </summary>
	int secret = 7;
	/// <summary>
	/// Static enum property that Perl stores into from the string 'Friday', which the store
	/// converts to DayOfWeek.
	/// </summary>
	public static DayOfWeek Day { get; set; }
	public static void Throw() { throw new InvalidOperationException("thrown in .NET"); }
	/// <summary>
	/// Non-public instance method that PerlNET::call still reaches.
	/// </summary>
	String Hidden() { return "hidden"; }
	/// <summary>
	/// A lazy iterator of two chars, so enumeration has to walk it rather than index it.
	/// </summary>
	public static IEnumerable Letters() { yield return 'a'; yield return 'b'; }
}

// Perl uses .NET: the PerlNET functions behind IInterpreter's callbacks.
public class DotNetTests {
	/// <summary>
	/// The one interpreter that the Perl class starts, so state that one test sets is seen by the
	/// others.
	/// </summary>
	static Interpreter perl = Perl.perl;

	/// <summary>
	/// Gives the message of the exception that the code dies with, read from the out parameter of
	/// eval.
	/// </summary>
	static String Error(String code) {
		Exception e;
		perl.eval(code, out e);
		return e.Message;
	}

	[Fact]
	public void TypeofFindsTypesByFullOrShortName() {
		Assert.Equal(typeof(StringBuilder), Perl.Value("PerlNET::typeof('System.Text.StringBuilder')"));
		Assert.Equal(typeof(StringBuilder), Perl.Value("PerlNET::typeof('StringBuilder')"));
		Assert.Equal("Can't locate type Nowhere", Error("PerlNET::typeof('Nowhere')"));
		// each package's namespaces in their order, its results cached for it alone
		Assert.Equal(typeof(System.Timers.Timer), Perl.Value("Timers::timer()"));
		// Same short name, but a different type: had one package's lookup been cached for all
		// packages, this would also give System.Timers.Timer.
		Assert.Equal(typeof(System.Threading.Timer), Perl.Value("Threading::timer()"));
	}

	[Fact]
	public void CtorPicksTheConstructorByArgumentTypes() {
		Assert.Equal("abc", Perl.Value("PerlNET::ctor('StringBuilder', 'abc')").ToString());
		Assert.Equal(16, ((StringBuilder)Perl.Value("PerlNET::ctor('StringBuilder', 16)")).Capacity);
		// A typed null selects the String overload and gives an empty builder, while plain undef
		// on the next line counts as System.Object and matches no constructor.
		Assert.Equal("", Perl.Value("PerlNET::ctor('StringBuilder', PerlNET::null('System.String'))").ToString());
		Assert.Equal("No constructor for StringBuilder(System.Object) found", Error("PerlNET::ctor('StringBuilder', undef)"));
		// Builds a Func<String> from a target and a method name, then invokes it, which yields the
		// builder's text.
		Assert.Equal("abc", Perl.Value("PerlNET::call(PerlNET::ctor('System.Func`1[System.String]', PerlNET::ctor('StringBuilder', 'abc'), 'ToString'), 'Invoke')"));
	}

	[Fact]
	public void CallPicksTheMethodOrFallsBackToAPropertyOrField() {
		// Append changes the builder in place, and interpolating $sb gives its text.
		Assert.Equal("ab", Perl.Value("my $sb = PerlNET::ctor('StringBuilder', 'a'); PerlNET::call($sb, 'Append', 'b'); \"$sb\""));
		Assert.Equal(7, Perl.Value("PerlNET::call_static('Math', 'Max', 3, 7)"));
		// Length is a property, reached through the fallback when no method matches.
		Assert.Equal(1, Perl.Value("PerlNET::call(PerlNET::ctor('StringBuilder', 'a'), 'Length')"));
		Assert.Equal(3, Perl.Value("PerlNET::call_static('Sample', 'count')"));
		Assert.Equal("hidden", Perl.Value("PerlNET::call(PerlNET::ctor('Sample'), 'Hidden')"));
		// With an argument, Length matches no method, and the error names the argument types.
		Assert.Equal("Can't locate public method Length(System.Int32) for System.Text.StringBuilder",
			Error("PerlNET::call(PerlNET::ctor('StringBuilder'), 'Length', 1)"));
		Assert.Equal("Can't locate public static method Nothing() for Sample", Error("PerlNET::call_static('Sample', 'Nothing')"));
	}

	[Fact]
	public void ADotNetExceptionDiesInPerlAsItself() {
		// ref($@) shows that the exception arrives wrapped as PerlNET::GCH, and prop_fetch can
		// still read its Message.
		Assert.Equal("PerlNET::GCH thrown in .NET",
			Perl.Value("eval { PerlNET::call_static('Sample', 'Throw') }; ref($@) . ' ' . PerlNET::prop_fetch($@, 'Message')"));
	}

	[Fact]
	public void EnumValueAndMkarray() {
		Assert.Equal(DayOfWeek.Friday, Perl.Value("PerlNET::enum_value('System.DayOfWeek', 'Friday')"));
		// Dimensions come as an array ref, and the values 1 to 5 plus the string '6' fill a 2 by 3
		// Int32 array row by row.
		Assert.Equal(new int [,] { { 1, 2, 3 }, { 4, 5, 6 } }, Perl.Value("PerlNET::mkarray('System.Int32', [2, 3], 1 .. 5, '6')"));
		// The numbers 1 and 5 become Monday and Friday.
		Assert.Equal(new DayOfWeek [] { DayOfWeek.Monday, DayOfWeek.Friday }, Perl.Value("PerlNET::mkarray('System.DayOfWeek', [2], 1, 5)"));
	}

	[Fact]
	public void PropertiesAndFieldsAreFetchedAndStored() {
		// Storing the string '2' into Length converts it to Int32 and truncates 'abc' to 'ab'.
		Assert.Equal("ab", Perl.Value("my $sb = PerlNET::ctor('StringBuilder', 'abc'); PerlNET::prop_store($sb, 'Length', '2'); \"$sb\""));
		Assert.Equal(3, Perl.Value("PerlNET::prop_fetch(PerlNET::ctor('StringBuilder', 'abc'), 'Length')"));
		Assert.Equal(7, Perl.Value("PerlNET::prop_fetch(PerlNET::ctor('Sample'), 'secret')"));
		// Day is static, so this leaves it set to Friday for any later test that reads it.
		perl.eval("PerlNET::prop_store_static('Sample', 'Day', 'Friday')");
		Assert.Equal(DayOfWeek.Friday, Sample.Day);
		Assert.Equal(DayOfWeek.Friday, Perl.Value("PerlNET::prop_fetch_static('Sample', 'Day')"));
		Assert.Equal("Can't locate any property or field called 'Nothing' for Sample",
			Error("PerlNET::prop_store_static('Sample', 'Nothing', 1)"));
	}

	[Fact]
	public void ArraysAndCollectionsAreIndexedAndEnumerated() {
		// Traced: $l is an ArrayList copied from $a, so storing 5 into $a[0] leaves $l alone. The
		// sizes are 3 and 3 (the builder's length), $a[1] is 2, $l[2] is now 5, and the builder's
		// char at 2 is c.
		Assert.Equal("3 3 2 5 c",
			Perl.Value("my $a = PerlNET::mkarray('System.Int32', [3], 1, 2, 3); my $l = PerlNET::ctor('System.Collections.ArrayList', $a);"
				+ " my $sb = PerlNET::ctor('StringBuilder', 'abc'); PerlNET::array_store($a, 0, '5'); PerlNET::array_store($l, 2, 5);"
				+ " join ' ', PerlNET::array_fetchsize($l), PerlNET::array_fetchsize($sb), PerlNET::array_fetch($a, 1), PerlNET::array_fetch($l, 2), PerlNET::array_fetch($sb, 2)"));
		perl.eval("$main::a = PerlNET::mkarray('System.Int32', [1], 1)");
		// An array comes back as the very same object, while the next two lines get other
		// enumerables back as an ArrayList.
		Assert.Same(Perl.Value("$main::a"), Perl.Value("PerlNET::enumeration($main::a)"));
		Assert.IsType<ArrayList>(Perl.Value("PerlNET::enumeration(PerlNET::ctor('System.Collections.Queue'))"));
		Assert.Equal(new ArrayList { 'a', 'b' }, Perl.Value("PerlNET::enumeration(PerlNET::call_static('Sample', 'Letters'))"));
		// A Type is not enumerable, so it comes back as a one-element Object array that holds it.
		Assert.Equal(new Object [] { typeof(int) }, Perl.Value("PerlNET::enumeration(PerlNET::typeof('System.Int32'))"));
	}

	[Fact]
	public void DotNetObjectsHavePerlTruthNumberAndText() {
		// An empty collection, an empty builder and a builder holding '0' are false, like Perl's
		// '' and '0'; a builder holding 'x' is true.
		Assert.Equal("0 0 0 1", Perl.Value("join ' ', map { $_ ? 1 : 0 } PerlNET::ctor('System.Collections.ArrayList'),"
			+ " PerlNET::ctor('StringBuilder'), PerlNET::ctor('StringBuilder', '0'), PerlNET::ctor('StringBuilder', 'x')"));
		// Friday interpolates as its name but adds as its number 5, which gives 'Friday 6'.
		Assert.Equal("Friday 6", Perl.Value("my $d = PerlNET::enum_value('System.DayOfWeek', 'Friday'); \"$d \" . ($d + 1)"));
	}

	[Fact]
	public void AGCHandleIsFreedOnceWhenPerlOrDotNetDropsTheObject() {
		// $main::freed counts freed handles; leaving the block drops the only Perl reference, so
		// the count must reach exactly 1.
		perl.eval("$main::freed = 0; { my $o = PerlNET::ctor('System.Object') }");
		Assert.Equal(1, Perl.Value("$main::freed"));
		perl.eval("$main::freed = 0");
		// Disposing the SV from .NET leaves $main::freed at 0.
		Perl.Call("echo", new Object()).Dispose();
		Assert.Equal(0, Perl.Value("$main::freed"));
	}

	[Fact]
	public void ExtractTargetGivesTheObjectOfAMixedPerlObjectOnce() {
		StringBuilder target = new StringBuilder();
		using (SV obj = perl.newobj("Counter", new WeakReference(target), true)) {
			using (SV sv = Perl.Call("target", obj)) Assert.Same(target, sv.ToObject());
			// A second call gives null, so target hands out the object only once.
			Assert.Null(Perl.Call("target", obj));
		}
	}

	[Fact]
	public void SvdumpPrintsTheDumpOfAValue() {
		// Output swaps Console.Out, so svdump's text must go there for Contains to find it.
		String dump = Perl.Output(() => perl.eval("PerlNET::svdump(42)"));
		Assert.Contains("IV  42", dump);
	}
}
