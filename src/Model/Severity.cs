namespace LorbeRio.Shops.Model;

/// <summary>How much a diagnostic matters: Info is told, Warning is a likely mistake, Error refuses.</summary>
internal enum Severity
{
    Info,
    Warning,
    Error
}
