/*
 * Counts the characters of a whole text, or of a start/length slice, against a frequency table and
 * a uint limit.
 */
using System.Collections.Generic;

internal interface IFrequencyCounter
{
    FrequencyResult Compute(string text, uint limit, IDictionary<char, uint> frequencies, bool strict);
    uint ComputeTotal(string text, int start, int length, uint limit, IDictionary<char, uint> frequencies, uint[] counts);
}
