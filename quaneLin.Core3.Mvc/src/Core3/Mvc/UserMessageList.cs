/*
 * Collects user-facing messages into separate error, warning and info lists according to their
 * UserMessageType. Each list keeps messages in the order they were added. HtmlExtensions renders
 * these lists, and the Response types fill them from errors.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;


namespace quaneLin.Core3.Mvc {
    public class UserMessage {

        public UserMessageType Type { get; set; }
        public string Text { get; set; }

        public UserMessage() {
        }

        public UserMessage(UserMessageType type, string text) {
            Type = type;
            Text = text;
        }
    }

    public class UserMessageList {

        private List<UserMessage> errors = new List<UserMessage>();
        private List<UserMessage> warnings = new List<UserMessage>();
        private List<UserMessage> infos = new List<UserMessage>();
		
		public UserMessageList() {
		}

        /// <summary>
        /// Adds the exception's message, then each inner exception's message in turn with the
        /// outermost first, so a failure wrapped twice yields three errors.
        /// </summary>
        public void AddError(Exception ex) {
            this.Add(new UserMessage(UserMessageType.Error, ex.Message));

            if (ex.InnerException != null) {
                this.AddError(ex.InnerException);
            }
        }

        public void AddError(string text) {
            this.Add(new UserMessage(UserMessageType.Error, text));
        }

        public void AddInfo(string text) {
            this.Add(new UserMessage(UserMessageType.Info, text));
        }

        public void AddWarning(string text) {
            this.Add(new UserMessage(UserMessageType.Warn, text));
        }

        /// <summary>
        /// A message whose Type is not Error, Info or Warn is dropped and not counted.
        /// </summary>
        public void Add(UserMessage msg) {
            if (msg.Type == UserMessageType.Error) {
                errors.Add(msg);
            } else if (msg.Type == UserMessageType.Info) {
                infos.Add(msg);
            } else if (msg.Type == UserMessageType.Warn) {
                warnings.Add(msg);
            }
        }

        public bool ContainsErrors {
            get { return errors.Count > 0; }
        }

        public bool ContainsInfos {
            get { return infos.Count > 0; }
        }

        public bool ContainsWarnings {
            get { return warnings.Count > 0; }
        }

        /// <summary>
        /// Sums all three lists, so 2 errors and 1 info give 3.
        /// </summary>
        public int Count {
            get { return errors.Count + warnings.Count + infos.Count; }
        }

        /// <summary>
        /// These return the live lists themselves, so messages added later also appear through
        /// references taken earlier.
        /// </summary>
        public IEnumerable<UserMessage> Infos { get { return infos; } }
        public IEnumerable<UserMessage> Warnings { get { return warnings; } }
        public IEnumerable<UserMessage> Errors { get { return errors; } }
    }
}
