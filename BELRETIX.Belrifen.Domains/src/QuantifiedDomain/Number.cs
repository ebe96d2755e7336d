using System;
using System.Collections.Generic;
using System.Linq;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    /// <summary>
    /// This is a number pseudo-primitive. While you might not find
    /// it a primitive in eventual implementations, it is a 
    /// useful first-class abstraction of the logical mechanisms
    /// involved in doing arithematic with an underlying binary logic
    /// system, such as END.
    /// 
    /// The type of encoding we use in the MarkII is that of a sign-magnitude
    /// encoding. In this encoding, a number is simply made up of
    /// a sign bit and a bunch of magnitude bits. The sign bit is 0
    /// for positive numbers and is 1 for negative numbers. The
    /// magnitude bits are then array of bits. Each bit corresponds
    /// to an exponent of two.
    /// </summary>
    public class Number
    {
        private List<int> digits;
        private int sign;
        private ToBooleanSAT sat;
        private int ID;
        public int GetID { get { return ID; } }
        public int SignBit { get { return sign; } }
        public List<int> MagnitudeBits { get { return digits; } }
        private bool preventOverflows = false;
        /// <summary>
        /// Creates a new number that is "size" wide of magnitude.
        /// This includes a +-sign too. So if you say 5, then you have 5
        /// magnitude bits and one bit for the sign.
        /// </summary>
        /// <param name="size"></param>
        /// <param name="sat"></param>
        public Number(int size, ToBooleanSAT sat)
        {
            // Every bit of a variable number is a fresh, unconstrained solver variable.
            sign = sat.GetTempVar();
            digits = new List<int>();
            for (int i = 0; i < size; i++) digits.Add(sat.GetTempVar());
            this.sat = sat;
            ID = sat.GetNewNumberID;
        }
        public Number(String value, int sig, ToBooleanSAT sat)
        {
            digits = new List<int>();
            sign = sat.GetTempVar();
            // The sign bit is 0 for + and 1 for -, fixed by a unit clause.
            if (sig > 0) sat.AddToSat(-sign);
            else if (sig < 0) sat.AddToSat(sign);
            else throw new Exception("Sign needs to be +-1");
            for (int i = 0; i < value.Length; i++)
            {
                int var = sat.GetTempVar();
                // Each character of the string, LSB first, is pinned by a unit clause. A character
                // other than '0' or '1' leaves that bit unconstrained.
                if (value[i] == '0')
                {
                    sat.AddToSat(-var);
                }
                else if (value[i] == '1')
                {
                    sat.AddToSat(var);
                }
                digits.Add(var);
            }
            this.sat = sat;
            ID = sat.GetNewNumberID;
        }
        /// <summary>
        /// Copies a given number that already exists. This will be a physical copy only. 
        /// </summary>
        /// <param name="b"></param>
        public Number(Number b, ToBooleanSAT sat)
        {
            // Shares the same bit variables as b, so no clauses are added. The new ID means b's
            // cached two's complement is not reused for the copy.
            digits = new List<int>();
            sign = b.sign;
            for (int i = 0; i < b.digits.Count; i++)
            {
                digits.Add(b.digits[i]);
            }
            this.sat = sat;
            ID = sat.GetNewNumberID;
        }
        /// <summary>
        /// Useful to figure out whats going on with the internal encodings.
        /// This method prints out the sign along with all the other bits
        /// in this number. Used purely for debugging purposes.
        /// </summary>
        /// <param name="Name">The name to be appended at the front of this number </param>
        public void Print(String Name)
        {
            Console.Write("{0}:", Name);
            for (int i = 0; i < digits.Count; i++) Console.Write(" {0}", digits[i]);
            Console.WriteLine(" [+-]{0}", sign);
        }
        /// <summary>
        /// Generates a new number that is the negation of this number.
        /// This doesn't do anything to the bits of the number. We just
        /// convert ``+'' to ``-''
        /// </summary>
        /// <returns></returns>
        public Number Negate()
        {
            Number ret = new Number(this, sat);
            // Only the sign flips, through a NOT gate. The magnitude wires are shared with the
            // original, so negative zero is possible.
            ret.sign = sat.Gate_Not(ret.sign);
            return ret;
        }
        
        /// <summary>
        /// Useful to multiply two numbers to obtain another number that
        /// would eventually contain the result of the multiplication. This
        /// process is similiar to how we do it with decimal numbers. 
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public Number Multiply(Number b)
        {
            Number ret;
            // preventOverflows is false in all code shown here, so only the branch that requires
            // equal widths runs. That branch keeps the result at the operand width, dropping any
            // higher product bits.
            if (preventOverflows)
                ret = new Number(digits.Count + b.digits.Count, sat);
            else
            {
                if (!(digits.Count == b.digits.Count))
                    throw new Exception("Can only multiply equal sized numbers");
                ret = new Number(digits.Count , sat);
            }
            // The sign of a sign-magnitude product is the XOR of the operand signs.
            ret.sign = sat.Gate_XOr(sign, b.sign);
            // Preset all the bits to 0
            for (int i = 0; i < ret.digits.Count; i++) sat.AddToSat(-ret.digits[i]);
            // messy. working out the structure of this required a lot of effort.
            for (int i = 0; i < digits.Count; i++)
            {
                List<int> andGates = new List<int>();
                // atleast do the AND-ings first (these will will shift around their (virtual) positions later in the code)
                // so this returns a bunch of gates that are used to shift stuff up
                for (int j = 0; j < b.digits.Count; j++) andGates.Add(sat.Gate_And(digits[i], b.digits[j]));
                int sum = ToBooleanSAT.INVALID;
                int carry = ToBooleanSAT.INVALID;
                // the i is for where this row is going to begin.
                // so when that loop below index k loops for index_j times, then
                // the procedure for the multiplication is the same. So over there
                // we just need to align the corresponding gate to the output bit
                // of the previous full_adder. I had to do this with paper and pencil for
                // a while. Ultimately,  you internalize the correct way to multiply really
                // fast.
                for (int k = i, j = 0; k < ret.digits.Count; k++, j++)
                {
                    // The first column of the row has no incoming carry. Columns past the end of
                    // the row add only the ripple carry, and the carry out of the top column is
                    // dropped.
                    if (k == i) sat.Full_Adder_Optimized(ret.digits[k], andGates[j],
                        ToBooleanSAT.ZERO, out sum, out carry);
                    else if (k != i && j < andGates.Count) sat.Full_Adder_Optimized(
                        ret.digits[k], andGates[j], carry, out sum, out carry);
                    else if (k != i && j >= andGates.Count) sat.Full_Adder_Optimized(
                        ret.digits[k], ToBooleanSAT.ZERO, carry, out sum, out carry);
                    ret.digits[k] = sum;
                }
            }
            return ret;
        }
        public Number Subtract(Number b)
        {
            // a - b is computed as a + (-b), and negation only flips the sign.
            Number neg = b.Negate();
            return this.Add(neg);
        }
        /// <summary>
        /// This is the add function to be used in all of the MARKII code.
        /// Since most of the code works on the assumption of a sign and magnitude
        /// "notation" for doing things, the code to add two numbers becomes
        /// very complicated. So I decided to do the conversion to twos complement
        /// first. And then do the add. And then do the conversion back to
        /// the sign and magnitude notation. The reason for doing things this
        /// way is because of how adding in normal "notation" works. Its logically
        /// complicated.
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public Number Add(Number b)
        {
            // try to find the two complement representation of this number.
            // if it doesn't exist, create one and store it.
            List<int> thisTwos;
            if (!sat.TwosComplements.TryGetValue(this.ID, out thisTwos))
            {
                // The result has one bit more than the magnitude, since the sign becomes the top
                // bit. It is cached per ID so repeated operations reuse the same gates.
                thisTwos = TwosComplement(digits, sign);
                sat.TwosComplements.Add(this.ID, thisTwos);
            }
            // similarly for complement.
            List<int> two;
            if (!sat.TwosComplements.TryGetValue(b.ID, out two))
            {
                two = TwosComplement(b.digits, b.sign);
                sat.TwosComplements.Add(b.ID, two);
            }
            // width is the larger operand width, so the loops below sign-extend the shorter
            // operand. With preventOverflows it becomes one more, which sign-extends by buffering
            // the top bit.
            thisTwos = new List<int>(thisTwos);
            two = new List<int>(two);
            int width = Math.Max(two.Count, thisTwos.Count);
            if (preventOverflows) width += 1;
            int topBit = -1;
            for (int i = thisTwos.Count; i < width; i++)
            {
                if (topBit == -1)
                {
                    topBit = thisTwos[i - 1];
                }
                thisTwos.Add(sat.Gate_Buffer(topBit));
            }
            // work out the difference in size between these two numbers.
            // if we know that they are going to overflow, them allocate more
            // bits to represent the number.
            topBit = -1;
            for (int i = two.Count; i < width; i++)
            {
                if (topBit == -1)
                {
                    topBit = two[i - 1];
                }
                two.Add(sat.Gate_Buffer(topBit));
            }
            List<int> ans = new List<int>();
            // do the additions. 
            int sum, carry = ToBooleanSAT.INVALID;
            // Ripple-carry addition of the two two's-complement vectors. Only the first operand's
            // length is iterated, so two must be at least as long; the final carry is discarded.
            for (int i = 0; i < thisTwos.Count; i++)
            {
                if (i == 0)
                {
                    sat.Full_Adder_Optimized(thisTwos[i], two[i],
                                ToBooleanSAT.ZERO, out sum, out carry);
                }
                else
                {
                    sat.Full_Adder_Optimized(thisTwos[i], two[i],
                                carry, out sum, out carry);
                }
                // store the sum bit.
                ans.Add(sum);
            }
            // Last carry gives the sign of the number after conversion from two complement form.
            int newsign = ans[ans.Count - 1];
            List<int> num = new List<int>();
            // xor all the bits with the sign bit. fake a two's complement computation.
            for (int i = 0; i < ans.Count - 1; i++)
                num.Add(sat.Gate_XOr(ans[i], newsign));
            // then add 1, little bit. This is the +1 part of the twos complement
            // computation. This is what gives us the required one's complement 
            // representation of the number. i wished it wasnt this complicated. 
            Number ret = new Number(num.Count, sat);
            ret.sign = newsign;
            // add for the rest of the digits.
            for (int i = 0; i < num.Count; i++)
            {
                if (i == 0)
                {
                    sat.Full_Adder_Optimized(num[i], newsign,
                                ToBooleanSAT.ZERO, out sum, out carry);
                }
                else
                {
                    sat.Full_Adder_Optimized(num[i], ToBooleanSAT.ZERO,
                                carry, out sum, out carry);
                }
                ret.digits[i] = sum;
            }
            // Caches the result's two's-complement bits so a later Add on it skips the conversion.
            sat.TwosComplements.Add(ret.GetID, ans);      
            return ret;
        }

        /// <summary>
        /// Adds clauses forcing a and b to be equal, ignoring this instance's own bits. The shorter
        /// number is padded with ZERO, so its missing high bits must be 0.
        /// </summary>
        public void SetEqual(Number a, Number b)
        {
            SetBitEqual(a.sign, b.sign);
            int x = a.digits.Count;
            if (x < b.digits.Count) x = b.digits.Count;
            for (int i = 0; i < x; i++)
            {
                int q = i < a.digits.Count ? a.digits[i] : ToBooleanSAT.ZERO;
                int z = i < b.digits.Count ? b.digits[i] : ToBooleanSAT.ZERO;
                SetBitEqual(q, z);
            }
        }

        private void SetBitEqual(int bit1, int bit2)
        {
            sat.AddToSat(bit1, -bit2);
            sat.AddToSat(-bit1, bit2);
        }
        /// <summary>
        /// This method converts a sign-magnitude number into a two's complement number.
        /// The way to do this is to XOR each bit with the sign bit an then when you
        /// add, you add one to the least significant bit of the number. This
        /// method is a convenience method to do most of that work for you.
        /// </summary>
        /// <param name="aa"></param>
        /// <param name="sign"></param>
        /// <returns></returns>
        private List<int> TwosComplement(List<int> aa, int sign)
        {
            List<int> oneComplment = new List<int>();
            for (int i = 0; i < aa.Count; i++)
                oneComplment.Add(sat.Gate_XOr(aa[i], sign));
            // The sign is appended as the new top bit; XOR with the sign inverts the magnitude
            // when negative.
            oneComplment.Add(sign);
            List<int> ans = new List<int>();
            int sum, carry = ToBooleanSAT.INVALID;
            for (int i = 0; i < oneComplment.Count; i++)
            {
                if (i == 0)
                {
                    // Adds the sign as +1 at the LSB. For -2 with 2 magnitude bits: magnitude 10
                    // XOR 1 = 01, top bit 1, then +1 gives 110, which is -2 in 3 bits.
                    sat.Full_Adder_Optimized(oneComplment[i], sign,
                                ToBooleanSAT.ZERO, out sum, out carry);
                }
                else
                {
                    // Later bits only propagate the carry. The final carry out is dropped, as
                    // usual in two's-complement increment.
                    sat.Full_Adder_Optimized(oneComplment[i],
                                carry, ToBooleanSAT.ZERO, out sum, out carry);
                }
                ans.Add(sum);
            }
            return ans;
        }
        internal int IsEqual(Number b)
        {
            if (!(digits.Count == b.digits.Count))
                throw new Exception("You can only compare numbers of equal bitsizes");
            // The result is true when the signs and every magnitude bit agree. +0 and -0 therefore
            // compare unequal.
            return sat.Gate_And(sat.Gate_IsEqual(sign, b.sign),
                        IsEqualBits(digits, b.digits));
        }

        private int IsEqualBits(List<int> aDig, List<int> bDig)
        {
            // Recursive over the bits, building a chain of ANDs. It copies the lists at each
            // level, so the cost grows with the square of the width. The lists must not be empty.
            int ret = sat.Gate_IsEqual(aDig[0], bDig[0]);
            if (aDig.Count == 1) return ret;
            else
            {
                List<int> adc = new List<int>(aDig);
                List<int> bdc = new List<int>(bDig);
                adc.RemoveAt(0);
                bdc.RemoveAt(0);
                int andedWithPrevious = IsEqualBits(adc, bdc);
                return sat.Gate_And(ret, andedWithPrevious);
            }
        }
        /// <summary>
        /// Computes a signed less then relation by using the underlying infrastructure
        /// of the N,V underlying bits used in the MarkII version of code. If the overflow and the
        /// negative bits are 1, and we are doing A - B, then it means that B is actually greater than A.
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        internal int IsSignedLessThan(Number b)
        {
            int N, C, V;
            GetSubtractionConditionCodes(b, out N, out C, out V);
            // Signed a < b is N XOR V from the subtraction a + (-b).
            return sat.Gate_XOr(N, V);
        }
        /// <summary>
        /// Computes an unsigned less than by computing the firmware level
        /// underlying bits used in the MarkII version of code. If the carry
        /// is zero, this means that b has overflown and has become a number
        /// that is smaller that a (unsigned representation).
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        internal int IsUnsignedLessThan(Number b)
        {
            int N, C, V;
            GetSubtractionConditionCodes(b, out N, out C, out V);
            // Returns the inverted carry of a + (-b) computed in two's complement. For b = 0 the
            // carry of negating b is dropped, so a zero b never gives less.
            int bNonZero = ToBooleanSAT.ZERO;
            foreach (int bit in b.digits)
                bNonZero = sat.Gate_Or(bNonZero, bit);
            return sat.Gate_And(sat.Gate_Not(C), bNonZero);
        }

        /// <summary>
        /// find the conditioncodes N: negative, C: carry, V: overflow for
        /// the operation "this - bIn"
        /// </summary>
        /// <param name="bIn"></param>
        /// <param name="N"></param>
        /// <param name="C"></param>
        /// <param name="V"></param>
        public void GetSubtractionConditionCodes(Number bIn, out int N, out int C, out int V)
        {
            // Subtraction uses the negated copy; its own ID means its two's complement is built
            // and cached separately.
            Number b = bIn.Negate();
            if (!(b.MagnitudeBits.Count == MagnitudeBits.Count))
                throw new Exception("Cannot compare different sized numbers");
            // First calculate the two's complements of the numbers.
            List<int> thisTwos;
            if (!sat.TwosComplements.TryGetValue(ID, out thisTwos))
            {
                thisTwos = TwosComplement(digits, sign);
                sat.TwosComplements.Add(ID, thisTwos);
            }
            List<int> negBTwos;
            if (!sat.TwosComplements.TryGetValue(b.ID, out negBTwos))
            {
                negBTwos = TwosComplement(b.digits, b.sign);
                sat.TwosComplements.Add(b.ID, negBTwos);
            }
            List<int> ans = new List<int>();
            int sum;
            int carryOut = ToBooleanSAT.INVALID;
            int carryIn = ToBooleanSAT.INVALID;
            // Add all the bits. and save the last carry
            for (int i = 0; i < thisTwos.Count; i++)
            {
                if (i == 0) carryIn = ToBooleanSAT.ZERO;
                else carryIn = carryOut;
                // carryIn keeps the carry into the top bit after the loop. That is what the overflow
                // check needs.
                sat.Full_Adder_Optimized(thisTwos[i], negBTwos[i], carryIn, out sum, out carryOut);
                ans.Add(sum);
            }
            int newsign = ans[ans.Count - 1];
            // compute the N
            N = newsign;
            // Carry
            C = carryOut;
            // This explains how you detect an overflow. This works only in
            // the case of two's complement numbers. This is a well known hack.
            V = sat.Gate_XOr(carryOut, carryIn);
        }
    }
}
