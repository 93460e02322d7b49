/*
 * One sort instruction for ListRequest: a field name and a direction text.
 */
namespace quaneLin.Intern.Resources.Web.Models {
    public class ListSort {
        public string Field { get; set; }
        public string Dir { get; set; }
    }
}
