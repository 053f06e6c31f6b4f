namespace TorroZo.Common.Kortex.Common;

/// <summary>
/// Stores the property under the given field name.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class DbFieldAttribute : Attribute
{
    public DbFieldAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

/// <summary>
/// The kind a stored date and time is read back as.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class DbDateTimeOptionsAttribute : Attribute
{
    public DateTimeKind Kind { get; set; }
}

/// <summary>
/// The property is not stored.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class DbFieldIgnoreAttribute : Attribute
{
}
