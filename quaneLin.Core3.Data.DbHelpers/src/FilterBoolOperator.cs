/*
 * Supplies the bool operator texts that join a property's filters and appear bracketed in filter
 * expressions.
 */
using System.ComponentModel.DataAnnotations;

namespace quaneLin.Core3.Data.DbHelpers
{
    public static class FilterBoolOperator
    {
        [Display(Name = "And")]
        public const string And = "AND";

        [Display(Name = "Or")]
        public const string Or = "OR";
    }
}
