using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("SARemediation.Tests")]
