/*
 * Result wrappers for service calls: Response holds only user messages, and Response<T> adds a
 * Data payload. Each error constructor records one Error message, taken from a string or from an
 * exception's Message alone, without its inner exceptions. The default and data constructors start
 * with no messages.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;


namespace quaneLin.Core3.Mvc {
    public class Response : IResponse {
        public UserMessageList Messages { get { return _messages; } }
        private UserMessageList _messages = new UserMessageList();

        public Response(string error) {
            _messages.Add(new UserMessage(UserMessageType.Error, error));
        }

        public Response(Exception ex) {
            _messages.Add(new UserMessage(UserMessageType.Error, ex.Message));
        }

        public Response() {
        }
    }


    /// <summary>
    /// Data keeps a public setter, so a response built from an error can still receive a payload
    /// later.
    /// </summary>
    public class Response<T> : IResponse<T> {
        public T Data { get; set; }
        public UserMessageList Messages { get { return _messages; } }
        private UserMessageList _messages = new UserMessageList();

        public Response(string error) {
            _messages.Add(new UserMessage(UserMessageType.Error, error));
        }

        public Response(Exception ex) {
            _messages.Add(new UserMessage(UserMessageType.Error, ex.Message));
        }

        public Response(T data) {
            this.Data = data;
        }
    }
}
