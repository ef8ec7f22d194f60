/*
 * Rounds numbers to "nice" values built from a list of step mantissas, such as 1, 2 and 5 times a
 * power of ten. Decompose splits a value into sign, power-of-ten magnitude and a mantissa from 1
 * up to 10. RoundToSteps snaps that mantissa to a step. NiceRange applies both to a min and a max
 * so that the two share the magnitude of the larger bound.
 */
using BSPEngine;
using LanlaLix.Logic;
using System;
using static VisualGDB.Backend.UserProjectTemplate;
using MeldeTia.Tools;


internal class NiceScale
{
    public static ScaledValue Decompose(double value)
    {
        int sign = Math.Sign(value);
        value = Math.Abs(value);
        if (sign == 0)
        {
            return new ScaledValue
            {
                Sign = 0
            };
        }
        // Worked example for 347: Log10 is 2.54, its floor is 2, so the magnitude is 100 and the
        // mantissa 3.47.
        double magnitude = Math.Pow(10.0, Math.Floor(Math.Log10(value)));
        double mantissa = value / magnitude;
        return new ScaledValue
        {
            Sign = sign,
            Magnitude = magnitude,
            Mantissa = mantissa
        };
    }

    public static double RoundToSteps(ScaledValue value, bool roundUp, int[] steps)
    {
        if (value.Sign == 0)
            return 0.0;
        // Rounding works on the absolute value, so the direction flips for negatives. With steps
        // {1,2,5}, rounding -347 up rounds 3.47 down to 2 and gives -200.
        if (value.Sign < 0)
            roundUp = !roundUp;
        // When no step matches, rounding up goes to 10 (the next power) and rounding down to 1. A
        // mantissa below 1, which WithValue can produce, rounds down to 0.
        double step = roundUp ? 10.0 : 1.0;
        if (value.Mantissa < 1.0 && !roundUp)
            step = 0.0;
        // Steps must be ascending. Rounding up takes the first step not below the mantissa, and
        // rounding down the last step not above it. With {1,2,5}, 3.47 goes up to 5 and down to 2.
        foreach (int val in steps)
        {
            if (roundUp)
            {
                if (val < value.Mantissa)
                    continue;
                step = val;
                break;
            }
            if (val <= value.Mantissa)
                step = val;
        }
        return (double)value.Sign * step * value.Magnitude;
    }

    public static double RoundNice(double value, bool roundUp, int[] steps)
    {
        return NiceScale.RoundToSteps(NiceScale.Decompose(value), roundUp, steps);
    }

    public static void NiceRange(ref double min, ref double max, int[] steps)
    {
        // The bound with the larger absolute value sets the magnitude. For min 12 and max 347 with
        // {1,2,5}, the magnitude is 100 and max becomes 500. Min gets mantissa 0.12 and rounds
        // down to 0.
        if (Math.Abs(max) > Math.Abs(min))
        {
            ScaledValue scaled = NiceScale.Decompose(max);
            max = NiceScale.RoundToSteps(scaled, true, steps);
            min = NiceScale.RoundToSteps(scaled.WithValue(min), false, steps);
            return;
        }
        ScaledValue scaled2 = NiceScale.Decompose(min);
        min = NiceScale.RoundToSteps(scaled2, false, steps);
        max = NiceScale.RoundToSteps(scaled2.WithValue(max), true, steps);
    }

    public struct ScaledValue
    {
        public double Magnitude;
        public double Mantissa;
        public int Sign;
        public override string ToString()
        {
            string text = "";
            if (this.Sign < 0)
                text = "-";
            return text + string.Format("{0} * {1}", Mantissa, Magnitude);
        }
        /// <summary>
        /// Expresses another value against this magnitude, so the resulting mantissa can fall
        /// outside 1 to 10.
        /// </summary>
        public ScaledValue WithValue(double value)
        {
            return new ScaledValue
            {
                Magnitude = this.Magnitude,
                Mantissa = Math.Abs(value) / this.Magnitude,
                Sign = Math.Sign(value)
            };
        }
    }
}
