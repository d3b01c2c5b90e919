using System.Runtime.CompilerServices;

// CommonV2 builds on Common's internal symbol names (TemperatureSymbolData).
[assembly: InternalsVisibleTo("Mivotor.Chromeleon.DDK.IC.CommonV2")]
