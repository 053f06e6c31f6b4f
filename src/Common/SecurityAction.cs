namespace TorroZo.Common.Kortex.Common;

/// <summary>
/// What a security rule does when it matches.
/// </summary>
public enum SecurityAction
{
    Block
}
