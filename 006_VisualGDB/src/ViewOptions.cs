/*
 * Thirteen single-bit view options plus None, combinable with bitwise OR into one value.
 */
using System;

[Flags]
public enum ViewOptions
{
    None = 0,
    Option1 = 1,
    Option2 = 2,
    Option4 = 4,
    Option8 = 8,
    Option16 = 16,
    Option32 = 32,
    Option64 = 64,
    Option128 = 128,
    Option256 = 256,
    Option512 = 512,
    Option1024 = 1024,
    Option2048 = 2048,
    Option4096 = 4096,
}
