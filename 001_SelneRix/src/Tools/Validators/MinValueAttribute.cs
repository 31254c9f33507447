using System;
using System.ComponentModel.DataAnnotations;

namespace SelneRix.Tools.Validators
{
    public class MinValueAttribute : ValidationAttribute
    {
        private readonly double _minValue;

        public MinValueAttribute(double minValue)
        {
            _minValue = minValue;
        }

        public override bool IsValid(object value)
        {
            if (value == null)
                return true;

            return Convert.ToDouble(value) >= _minValue;
        }
    }
}
