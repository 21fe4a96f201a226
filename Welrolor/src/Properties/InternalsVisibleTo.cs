using System.Runtime.CompilerServices;

// The tests check the analysis rules (slope, aspect, legend classes) on known surfaces.
[assembly: InternalsVisibleTo("Welrolor.Tests")]
