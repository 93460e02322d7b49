/*
 * Holds either a page of results with a total count or a single error message. The error
 * constructors leave Data null and Count zero, and the data constructor leaves Messages empty.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;


namespace quaneLin.Core3.Mvc {
    public class ListResponse<T> : IListResponse<T> {
        public IEnumerable<T> Data { get { return _data; } }
        public int Count { get { return _count; } }
        public UserMessageList Messages { get { return _messages; } }
        private UserMessageList _messages = new UserMessageList();

        private IEnumerable<T> _data;
        private int _count;


        public ListResponse(string error) {
            _messages.Add(new UserMessage(UserMessageType.Error, error));
        }

        public ListResponse(Exception ex) {
            _messages.Add(new UserMessage(UserMessageType.Error, ex.Message));
        }

        /// <summary>
        /// count is stored as given and never checked against data, so it can carry a total larger
        /// than the page.
        /// </summary>
        public ListResponse(IEnumerable<T> data, int count) {
            _data = data;
            _count = count;
        }
    }
}
