// AuditLevel alone would also name System.ServiceModel.AuditLevel; files that import only CmHelpers write UnitConversion.PhysUnitEnum.
global using AuditLevel = Mivotor.Chromeleon.Symbols.AuditLevel;
global using UnitConversion = CmHelpers.UnitConversion;
