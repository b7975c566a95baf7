# Run by the Interpreter that Program.cs creates, with its arguments in @ARGV: greets each one using .NET.
use strict;
use PerlNET qw(System System.Text);
$| = 1;

my $greeting = PerlNET::ctor("StringBuilder");
my $longest = 0;
for my $name (@ARGV) {
	PerlNET::call($greeting, "Append", "Hello, $name! ");
	$longest = PerlNET::call_static("Math", "Max", $longest, length $name);
}
PerlNET::call_static("Console", "WriteLine", "$greeting(the longest name has $longest letters)");

package Greeter;

# Greets a name the given number of times
sub greet {
	my ($greeting, $name, $times) = @_;
	return join " ", ("$greeting, $name!") x $times;
}
