using System;
using System.ComponentModel.DataAnnotations;

namespace SelneRix.Tools.Validators
{
    public class MaxValueAttribute : ValidationAttribute
    {
        private readonly double _maxValue;

        public MaxValueAttribute(double maxValue)
        {
            _maxValue = maxValue;
        }

        public override bool IsValid(object value)
        {
            if (value == null)
                return true;

            return Convert.ToDouble(value) <= _maxValue;
        }
    }
}
