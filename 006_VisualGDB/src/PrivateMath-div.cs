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
	public virtual s73 MergeFlags(s73 dividend, s73 divisor, out s73 remainder, MergeOptions flags) {
		if (dividend == null)
			throw new ArgumentNullException("int1", "Can't be null");

		if (divisor == null)
			throw new ArgumentNullException("int2", "Can't be null");

		if (divisor.s1 == 0)
			throw new DivideByZeroException();

		bool wantQuotient = (flags & MergeOptions.b) != 0;
		bool wantRemainder = (flags & MergeOptions.c) != 0;

		if (dividend.s1 == 0) {
			remainder = wantRemainder ? new s73() : null;
			return wantQuotient ? new s73() : null;
		}

		if (divisor.s1 == 1 && divisor.o2[0] == 1) {
			remainder = wantRemainder ? new s73() : null;

			if (!wantQuotient)
				return null;

			return divisor.n1 ? s73.l1(dividend) : s73.h(dividend);
		}

		// The quotient sign is the XOR of both signs, while the remainder keeps the sign of the
		// dividend.
		bool negative = dividend.n1 ^ divisor.n1;
		int comparison = xn.d(dividend.o2, dividend.s1, divisor.o2, divisor.s1);

		if (comparison < 0) {
			remainder = wantRemainder ? new s73(dividend) : null;
			return wantQuotient ? new s73() : null;
		}

		if (comparison == 0) {
			remainder = wantRemainder ? new s73() : null;
			return wantQuotient ? new s73(negative ? -1 : 1) : null;
		}

		// With dividend.s1 of 5 and divisor.s1 of 2, the quotient gets 4 slots and the remainder
		// 6.
		s73 quotient = wantQuotient ? new s73(dividend.s1 - divisor.s1 + 1, negative) : null;
		remainder = wantRemainder ? new s73(dividend.s1 + 1, dividend.n1) : null;

		uint remainderLength = dividend.s1;
		uint quotientLength = MergeBuffers(dividend.o2, wantRemainder ? remainder.o2 : null, ref remainderLength, divisor.o2, null, divisor.s1, wantQuotient ? quotient.o2 : null, flags, comparison);

		if (wantQuotient) {
			quotient.s1 = quotientLength;
			quotient.n();
		}

		if (wantRemainder) {
			remainder.s1 = remainderLength;
			remainder.n();
		}

		return quotient;
	}

	/// <summary>
	/// Handles only one-word divisors. It returns the quotient length and leaves the remainder
	/// length in dividendLength, or returns uint.MaxValue for wider divisors against a larger
	/// dividend.
	/// </summary>
	public virtual unsafe uint MergeBuffersUnsafe(uint* dividend, uint* remainder, ref uint dividendLength, uint* divisor, uint* buffer, uint divisorLength, uint* quotient, MergeOptions flags, int comparison) {
		bool wantQuotient = (flags & MergeOptions.b) != 0;
		bool wantRemainder = (flags & MergeOptions.c) != 0;

		if (dividendLength == 0)
			return 0;

		// divisorLength is reused as the quotient length: 7 / 9 gives length 0 and remainder 7.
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

		// -2 marks a comparison that has not been made yet.
		if (comparison == -2)
			comparison = xn.f(dividend, dividendLength, divisor, divisorLength);

		if (comparison < 0) {
			if (wantRemainder)
				op2.c(dividend, remainder, dividendLength);

			return 0;
		}

		if (comparison == 0) {
			if (wantRemainder)
				dividendLength = 0;

			if (wantQuotient)
				*quotient = 1;

			return 1;
		}

		if (divisorLength == 1) {
			uint rest;

			if (wantQuotient)
				divisorLength = xn.l(dividend, dividendLength, *divisor, quotient, out rest);
			else
				rest = xn.k(dividend, dividendLength, *divisor);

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

		return uint.MaxValue;
	}
}
