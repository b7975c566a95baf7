using System;
using PerlRuntime;

// Starts Perl with the command-line arguments (Hello.pl greets them), then uses it from .NET.
class Program {
	static void Main(String [] args) {
		Interpreter perl = null;
		new Interpreter(ref perl, args, false);

		perl.eval("print 'Perl shouts: ', join(' and ', map { uc } @ARGV), \"\\n\"");

		Exception e;
		perl.pushmark();
		perl.pushobj("Good day");
		perl.pushobj(args.Length>0 ? args[0] : "nobody");
		perl.pushobj(2);
		using (SV greeting = perl.callobj(false, "Greeter::greet", out e))
			Console.WriteLine("Greeter::greet returned: " + greeting);

		try {
			perl.eval("die 'Perl dies'");
		} catch (PerlException pe) {
			Console.WriteLine("PerlException: " + pe.Message);
			Console.WriteLine(pe.StackTrace);
		}
	}
}
