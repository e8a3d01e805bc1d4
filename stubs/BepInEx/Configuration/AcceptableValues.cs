// Replacement for BepInEx: the value ranges and lists that keep a setting valid.
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            // Equal bounds pass here, whereas BepInEx throws unless the minimum is strictly lower,
            // and also throws on a null bound.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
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
        public override string ToDescriptionString() => "Acceptable value range: From " + ConfigEntryBase.ToText(MinValue) + " to " + ConfigEntryBase.ToText(MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => ConfigEntryBase.ToText(x)));
    }
}
