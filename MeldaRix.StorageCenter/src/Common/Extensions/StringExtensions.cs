namespace MeldaRix.StorageCenter.Common.Extensions;

public static class StringExtensions
{
    public static bool HasValue(this string? value) => !string.IsNullOrWhiteSpace(value);

    public static bool HasNoValue(this string? value) => string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// True when the text names a member of the enum <typeparamref name="T"/>, in any letter case.
    /// </summary>
    public static bool IsEnum<T>(this string? value)
    {
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        return type.IsEnum && value.HasValue() && Enum.TryParse(type, value, true, out var parsed) && Enum.IsDefined(type, parsed!);
    }
}
