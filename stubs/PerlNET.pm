# Stand-in: the Perl half of the Perl58NH920_64 host, loaded before the script that create runs. The
# functions by which Perl calls .NET (PerlNET::ctor, call, typeof, ...) are written in C beside it.
package PerlNET;
use strict;

my %namespaces;

# use PerlNET qw(System System.Text); records namespaces for the calling package
sub import {
	my $class = shift;
	push @{$namespaces{caller()}}, @_;
}

sub _namespaces {
	return join '|', @{$namespaces{$_[0]} || []};
}

# A .NET object: a blessed scalar reference holding its GCHandle
package PerlNET::GCH;
use overload 'bool' => \&PerlNET::boolify, '""' => \&PerlNET::stringify, '0+' => \&PerlNET::numify,
	fallback => 1;

sub DESTROY { PerlNET::gch_free($_[0]) if defined ${$_[0]} }

# A typed null: the handle of its System.Type
package PerlNET::Null;

sub DESTROY { PerlNET::gch_free($_[0]) if defined ${$_[0]} }

# The boxes of .NET values that Perl has no type for
package PerlNET::Box;
use overload 'bool' => sub { ${$_[0]} }, '""' => sub { ${$_[0]} }, '0+' => sub { ${$_[0]} },
	fallback => 1;

package PerlNET::Char;
use overload 'bool' => sub { ${$_[0]} }, '""' => sub { chr ${$_[0]} }, '0+' => sub { ${$_[0]} },
	fallback => 1;

for (qw(Boolean SByte Int16 Int32 Int64 Byte UInt16 UInt32 UInt64 Single Double)) {
	no strict 'refs';
	@{"PerlNET::${_}::ISA"} = ('PerlNET::Box');
}

1;
