/*
 * Divides multi-word integers and returns a quotient, a remainder, or both. MergeFlags checks its
 * inputs and answers the simple cases itself: a zero-length dividend, a one-word divisor equal to
 * 1, and a dividend whose magnitude is smaller than or equal to the divisor's. Otherwise it
 * allocates the results and hands the raw word arrays to the abstract MergeBuffers. MergeBuffers
 * returns the quotient length and reports the remainder length through its ref argument.
 * MergeBuffersUnsafe does the same on pointers for one-word divisors and returns uint.MaxValue
 * when it does not handle the case.
 */
using System;

sealed partial class BasicIntegerDivider : IntegerDivider { }

abstract class IntegerDivider : IBuildFlagsMerger {
	protected IntegerDivider() {
	}

	public abstract uint MergeBuffers(uint[] dividend, uint[] remainder, ref uint dividendLength, uint[] divisor, uint[] buffer, uint divisorLength, uint[] quotient, MergeOptions flags, int comparison);

	/// <summary>
	/// Flag MergeOptions.b asks for the quotient and MergeOptions.c for the remainder; any result not asked for is
	/// null.
	/// </summary>
	public virtual MultiWordInteger MergeFlags(MultiWordInteger dividend, MultiWordInteger divisor, out MultiWordInteger remainder, MergeOptions flags) {
		if (dividend == null)
			throw new ArgumentNullException("int1", "Can't be null");

		if (divisor == null)
			throw new ArgumentNullException("int2", "Can't be null");

		if (divisor.Length == 0)
			throw new DivideByZeroException();

		bool wantQuotient = (flags & MergeOptions.b) != 0;
		bool wantRemainder = (flags & MergeOptions.c) != 0;

		if (dividend.Length == 0) {
			remainder = wantRemainder ? new MultiWordInteger() : null;
			return wantQuotient ? new MultiWordInteger() : null;
		}

		if (divisor.Length == 1 && divisor.Words[0] == 1) {
			remainder = wantRemainder ? new MultiWordInteger() : null;

			if (!wantQuotient)
				return null;

			return divisor.IsNegative ? MultiWordInteger.Negate(dividend) : MultiWordInteger.Copy(dividend);
		}

		// The quotient is negative when exactly one operand is negative.
		bool negative = dividend.IsNegative ^ divisor.IsNegative;
		int comparison = WordArithmetic.Compare(dividend.Words, dividend.Length, divisor.Words, divisor.Length);

		// When the dividend's magnitude is smaller, the quotient is zero and the remainder is a
		// copy of the dividend, sign included.
		if (comparison < 0) {
			remainder = wantRemainder ? new MultiWordInteger(dividend) : null;
			return wantQuotient ? new MultiWordInteger() : null;
		}

		if (comparison == 0) {
			remainder = wantRemainder ? new MultiWordInteger() : null;
			return wantQuotient ? new MultiWordInteger(negative ? -1 : 1) : null;
		}

		// With dividend.Length of 5 and divisor.Length of 2, the quotient gets 4 slots and the remainder
		// 6.
		MultiWordInteger quotient = wantQuotient ? new MultiWordInteger(dividend.Length - divisor.Length + 1, negative) : null;
		// The remainder takes the dividend's sign, as in C# integer division.
		remainder = wantRemainder ? new MultiWordInteger(dividend.Length + 1, dividend.IsNegative) : null;

		// This starts at the dividend's length, and MergeBuffers overwrites it through ref with
		// the remainder's real length. That value is then stored in remainder.Length.
		uint remainderLength = dividend.Length;
		uint quotientLength = MergeBuffers(dividend.Words, wantRemainder ? remainder.Words : null, ref remainderLength, divisor.Words, null, divisor.Length, wantQuotient ? quotient.Words : null, flags, comparison);

		if (wantQuotient) {
			quotient.Length = quotientLength;
			quotient.Normalize();
		}

		if (wantRemainder) {
			remainder.Length = remainderLength;
			remainder.Normalize();
		}

		return quotient;
	}

	public virtual unsafe uint MergeBuffersUnsafe(uint* dividend, uint* remainder, ref uint dividendLength, uint* divisor, uint* buffer, uint divisorLength, uint* quotient, MergeOptions flags, int comparison) {
		bool wantQuotient = (flags & MergeOptions.b) != 0;
		bool wantRemainder = (flags & MergeOptions.c) != 0;

		if (dividendLength == 0)
			return 0;

		// With one word each, the return value is the quotient length: 1, or 0 when the quotient
		// is zero. dividendLength becomes the remainder length. For example, 7/3 gives quotient 2,
		// returns 1 and leaves dividendLength at 1. For 6/3 the remainder is 0, so dividendLength
		// becomes 0.
		if (dividendLength == 1 && divisorLength == 1) {
			if (wantQuotient) {
				*quotient = *dividend / *divisor;

				if (*quotient == 0)
					divisorLength = 0;
			}

			if (wantRemainder) {
				*remainder = *dividend % *divisor;

				if (*remainder == 0)
					dividendLength = 0;
			}

			return divisorLength;
		}

		// A comparison of -2 means the caller did not compare the operands, so they are compared
		// here.
		if (comparison == -2)
			comparison = WordArithmetic.ComparePointers(dividend, dividendLength, divisor, divisorLength);

		if (comparison < 0) {
			if (wantRemainder)
				WordBlocks.Copy(dividend, remainder, dividendLength);

			return 0;
		}

		// Equal magnitudes give quotient 1 and an empty remainder.
		if (comparison == 0) {
			if (wantRemainder)
				dividendLength = 0;

			if (wantQuotient)
				*quotient = 1;

			return 1;
		}

		// With a one-word divisor, DivideByWord supplies the quotient length. When no quotient is
		// wanted, only the remainder word is computed. A nonzero remainder becomes a one-word
		// remainder and a zero remainder becomes length 0.
		if (divisorLength == 1) {
			uint rest;

			if (wantQuotient)
				divisorLength = WordArithmetic.DivideByWord(dividend, dividendLength, *divisor, quotient, out rest);
			else
				rest = WordArithmetic.RemainderByWord(dividend, dividendLength, *divisor);

			if (wantRemainder) {
				if (rest != 0) {
					dividendLength = 1;
					*remainder = rest;
				} else {
					dividendLength = 0;
				}
			}

			return divisorLength;
		}

		// This is reached only with a multi-word divisor whose magnitude is below the dividend's,
		// and no result words are written.
		return uint.MaxValue;
	}
}
