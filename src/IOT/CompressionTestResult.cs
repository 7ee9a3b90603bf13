/*
 * Holds six numbered readings with their RPMs, a limit, a mean, a zero drift and a corrected
 * value. Every decimal property rounds to three places on assignment, while the RPM integers are
 * stored as given.
 */
using System;

namespace BrakeCheckConnected.IOT
{
    public class CompressionTestResult
    {
        private TestType _testType;

        decimal _opacityMaxLimit;
        decimal _fas1Value;
        decimal _fas2Value;
        decimal _fas3Value;
        decimal _fas4Value;
        decimal _fas5Value;
        decimal _fas6Value;
        decimal _meanValue;
        decimal _zeroDrift;
        decimal _correctedValue;

        public TestResult TestResult;

        public int Fas1RPM { get; set; }
        public int Fas2RPM { get; set; }
        public int Fas3RPM { get; set; }
        public int Fas4RPM { get; set; }
        public int Fas5RPM { get; set; }
        public int Fas6RPM { get; set; }

        /// <summary>
        /// A getter returns the rounded value, so it may differ from what was set: 2.0006 reads
        /// back as 2.001.
        /// </summary>
        public decimal OpacityMaxLimit { get { return this._opacityMaxLimit; } set { this._opacityMaxLimit = SetScale(value); } }
        public decimal Fas1Value { get { return this._fas1Value; } set { this._fas1Value = SetScale(value); } }
        public decimal Fas2Value { get { return this._fas2Value; } set { this._fas2Value = SetScale(value); } }
        public decimal Fas3Value { get { return this._fas3Value; } set { this._fas3Value = SetScale(value); } }
        public decimal Fas4Value { get { return this._fas4Value; } set { this._fas4Value = SetScale(value); } }
        public decimal Fas5Value { get { return this._fas5Value; } set { this._fas5Value = SetScale(value); } }
        public decimal Fas6Value { get { return this._fas6Value; } set { this._fas6Value = SetScale(value); } }
        public decimal MeanValue { get { return this._meanValue; } set { this._meanValue = SetScale(value); } }
        public decimal ZeroDrift { get { return this._zeroDrift; } set { this._zeroDrift = SetScale(value); } }
        public decimal DecimaltCorrectedValue { get { return this._correctedValue; } set { this._correctedValue = SetScale(value); } }

        /// <summary>
        /// Banker's rounding to three places: 0.1235 becomes 0.124 and 0.1245 also becomes 0.124,
        /// since a tie goes to the even last digit. Values with three or fewer places are
        /// unchanged.
        /// </summary>
        private decimal SetScale(decimal value)
        {
            return Math.Round(value, 3, MidpointRounding.ToEven);
        }
    }
}
