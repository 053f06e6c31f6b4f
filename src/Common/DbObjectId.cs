namespace TorroZo.Common.Kortex.Common;

/// <summary>
/// Id of a stored record, as the models reference one another.
/// </summary>
public readonly struct DbObjectId
{
}
