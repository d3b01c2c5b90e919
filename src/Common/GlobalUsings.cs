// Build shims (host-api.md §7): bare AuditLevel clashes with System.ServiceModel.AuditLevel, and files importing only CmHelpers write UnitConversion.PhysUnitEnum.
global using AuditLevel = Mivotor.Chromeleon.Symbols.AuditLevel;
global using UnitConversion = CmHelpers.UnitConversion;
