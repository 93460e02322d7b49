/*
 * Supplies the comparison texts stored in PropertyFilter.Operator and written before each quoted
 * value in a filter expression, such as Age[AND](>'5'); Contains holds the SQL like keyword.
 */
using System.ComponentModel.DataAnnotations;

namespace quaneLin.Core3.Data.DbHelpers
{
    public static class FilterOperator
    {
        [Display(Name = "Less than")]
        public const string LessThan = "<";

        [Display(Name = "Greater than")]
        public const string GreaterThan = ">";

        [Display(Name = "Equal to")]
        public const string EqualTo = "=";

        [Display(Name = "Unequal to")]
        public const string UnequalTo = "<>";

        [Display(Name = "Contains")]
        public const string Contains = "like";
    }
}
