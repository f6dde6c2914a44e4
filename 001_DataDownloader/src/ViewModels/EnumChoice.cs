using DataDownloader.Utilities;

namespace DataDownloader.ViewModels;

/// <summary>
/// A combo-box entry pairing an enum option with its user-facing label.
/// A typed item with a proper <see cref="object.ToString"/> gives the picker
/// human-readable labels.
/// </summary>
public sealed class EnumChoice<T> : IEquatable<EnumChoice<T>> where T : struct, Enum
{
    public EnumChoice(T value)
    {
        Value = value;
        // The label is fixed once here, so changing it later needs a new instance.
        Display = EnumDescriptionHelper.GetDescription(value);
    }

    public T Value { get; }

    public string Display { get; }

    /// <summary>
    /// Compares only Value, so two instances for the same member are equal and a combo-box
    /// selection matches items from All.
    /// </summary>
    public bool Equals(EnumChoice<T>? other) =>
        other is not null && EqualityComparer<T>.Default.Equals(Value, other.Value);

    public override bool Equals(object? obj) => Equals(obj as EnumChoice<T>);

    /// <summary>
    /// Hashes Value alone to stay consistent with Equals.
    /// </summary>
    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString() => Display;

    /// <summary>Every member of <typeparamref name="T"/> as a labelled choice.</summary>
    public static IReadOnlyList<EnumChoice<T>> All { get; } =
        Enum.GetValues<T>().Select(static value => new EnumChoice<T>(value)).ToList();
}
