/*
 * Holds the readings, limits and pass/fail results of a test with three phases (fast idle, second
 * fast idle and natural idle), each with RPM, CO and HC members. Lambda values and limits exist
 * only for the two fast idle phases. Decimal CO and lambda values pass through a three-place
 * rounding setter, while RPM and HC values are integers stored as given.
 */
using System;

namespace BrakeCheckConnected.IOT
{    
    public class SparkTestResult
    {
        decimal _fastIdleMaxCOLimit;
        decimal _fastIdleCOValue;
        decimal _fastIdleMinLambdaLimit;
        decimal _fastIdleMaxLambdaLimit;
        decimal _fastIdleLambdaValue;
        decimal _secondFastIdleMaxCOLimit;
        decimal _secondFastIdleCOValue;
        decimal _secondFastIdleMinLambdaLimit;
        decimal _secondFastIdleMaxLambdaLimit;
        decimal _secondFastIdleLambdaValue;
        decimal _naturalIdleMaxCOLimit;
        decimal _naturalIdleCOValue;
        
        /// <summary>
        /// TestType does not restrict which phase properties are filled; any combination can be
        /// set.
        /// </summary>
        public TestTypeEnum TestType { get; set; }

        public int FastIdleMinRPMLimit { get; set; }
        public int FastIdleMaxRPMLimit { get; set; }
        public int FastIdleRPMValue { get; set; }
        /// <summary>
        /// Each phase stores its RPM window as min and max limits next to the measured value and a
        /// separate result; this class does not work out the results from the values.
        /// </summary>
        public TestResult FastIdleRPMTestResult { get; set; }

        public TestResult FastIdleCOTestResult { get; set; }        
        /// <summary>
        /// HC has only a maximum limit, unlike lambda, which has both a minimum and a maximum.
        /// </summary>
        public int FastIdleMaxHCLimit { get; set; }
        public int FastIdleHCValue { get; set; }
        public TestResult FastIdleHCTestResult { get; set; }

        public TestResult FastIdleLambdaTestResult { get; set; }

        public int SecondFastIdleMinRPMLimit { get; set; }
        public int SecondFastIdleMaxRPMLimit { get; set; }
        public int SecondFastIdleRPMValue { get; set; }
        public TestResult SecondFastIdleRPMTestResult { get; set; }

        public TestResult SecondFastIdleCOTestResult { get; set; }        
        public int SecondFastIdleMaxHCLimit { get; set; }
        public int SecondFastIdleHCValue { get; set; }
        public TestResult SecondFastIdleHCTestResult { get; set; }

        public TestResult SecondFastIdleLambdaTestResult { get; set; }

        public int NaturalIdleMinRPMLimit { get; set; }
        public int NaturalIdleMaxRPMLimit { get; set; }
        public int NaturalIdleRPMValue { get; set; }
        public TestResult NaturalIdleRPMTestResult { get; set; }

        /// <summary>
        /// The limit and value that go with this result are among the rounded decimal properties
        /// below, not beside it.
        /// </summary>
        public TestResult NaturalIdleCOTestResult { get; set; }        
        public int NaturalIdleMaxHCLimit { get; set; }
        public int NaturalIdleHCValue { get; set; }
        public TestResult NaturalIdleHCTestResult { get; set; }

        /// <summary>
        /// Assigning a CO or lambda value rounds it half-to-even, so 1.0005 reads back as 1.000 and
        /// 1.0015 as 1.002.
        /// </summary>
        public decimal FastIdleMaxCOLimit { get { return this._fastIdleMaxCOLimit; } set { this._fastIdleMaxCOLimit = SetScale(value); } }
        public decimal FastIdleCOValue { get { return this._fastIdleCOValue; } set { this._fastIdleCOValue = SetScale(value); } }
        public decimal FastIdleMinLambdaLimit { get { return this._fastIdleMinLambdaLimit; } set { this._fastIdleMinLambdaLimit = SetScale(value); } }
        public decimal FastIdleMaxLambdaLimit { get { return this._fastIdleMaxLambdaLimit; } set { this._fastIdleMaxLambdaLimit = SetScale(value); } }
        public decimal FastIdleLambdaValue { get { return this._fastIdleLambdaValue; } set { this._fastIdleLambdaValue = SetScale(value); } }

        public decimal SecondFastIdleMaxCOLimit { get { return this._secondFastIdleMaxCOLimit; } set { this._secondFastIdleMaxCOLimit = SetScale(value); } }
        public decimal SecondFastIdleCOValue { get { return this._secondFastIdleCOValue; } set { this._secondFastIdleCOValue = SetScale(value); } }
        public decimal SecondFastIdleMinLambdaLimit { get { return this._secondFastIdleMinLambdaLimit; } set { this._secondFastIdleMinLambdaLimit = SetScale(value); } }
        public decimal SecondFastIdleMaxLambdaLimit { get { return this._secondFastIdleMaxLambdaLimit; } set { this._secondFastIdleMaxLambdaLimit = SetScale(value); } }
        public decimal SecondFastIdleLambdaValue { get { return this._secondFastIdleLambdaValue; } set { this._secondFastIdleLambdaValue = SetScale(value); } }

        public decimal NaturalIdleMaxCOLimit { get { return this._naturalIdleMaxCOLimit; } set { this._naturalIdleMaxCOLimit = SetScale(value); } }
        public decimal NaturalIdleCOValue { get { return this._naturalIdleCOValue; } set { this._naturalIdleCOValue = SetScale(value); } }                
        
        /// <summary>
        /// This is the same three-place banker's rounding as in the compression result class; the
        /// two copies must change together if the scale changes.
        /// </summary>
        private decimal SetScale(decimal value)
        {
            return Math.Round(value, 3, MidpointRounding.ToEven);
        }
    }    
}
