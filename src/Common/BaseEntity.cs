namespace TorroZo.Common.Kortex.Common;

/// <summary>
/// Base class of the stored models.
/// </summary>
public abstract class BaseEntity
{
}
