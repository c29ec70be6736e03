// Stand-in for BepInEx's acceptable-value limits: a range that clamps and a list that falls back to its first value.
using System;
using System.Linq;

namespace BepInEx.Configuration;

public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType) => ValueType = valueType;

    public Type ValueType { get; }

    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue is above maxValue");
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0) return MinValue;
        if (MaxValue.CompareTo(value) < 0) return MaxValue;
        return value;
    }

    public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

    public override string ToDescriptionString()
        => "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
           + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
}

public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
{
    public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
    {
        if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("no acceptable values");
        AcceptableValues = acceptableValues;
    }

    public virtual T[] AcceptableValues { get; }

    public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

    public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));

    public override string ToDescriptionString()
        => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))));
}
