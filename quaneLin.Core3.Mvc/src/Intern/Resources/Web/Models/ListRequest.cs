/*
 * Paging and sorting request model whose Take, Skip and Page fall back to the defaults from
 * SetDefaultValues whenever no value was set. After SetDefaultValues(20, 0, 1), an unset Take
 * reads 20, while a bound Take of 50 reads 50.
 */
using System.Collections.Generic;

namespace quaneLin.Intern.Resources.Web.Models {
    public class ListRequest {
        private int? _take;
        private int? _skip;
        private int? _page;
        private int? _defaultTake;
        private int? _defaultSkip;
        private int? _defaultPage;


        public int? Take {
            get {
                if (!_take.HasValue) {
                    return _defaultTake;
                }
                return _take;
            }
            set { _take = value; }
        }

        public int? Skip {
            get {
                if (!_skip.HasValue) {
                    return _defaultSkip;
                }
                return _skip;
            }
            set { _skip = value; }
        }

        public int? Page {
            get {
                if (!_page.HasValue) {
                    return _defaultPage;
                }
                return _page;
            }
            set { _page = value; }
        }

        public List<ListSort> Sort { get; set; }

        /// <summary>
        /// Getters resolve defaults on each read, so this can be called before or after binding,
        /// and setting a property back to null restores its default.
        /// </summary>
        public void SetDefaultValues(int take, int skip, int page) {
            _defaultTake = take;
            _defaultSkip = skip;
            _defaultPage = page;
        }
    }
}
