/*
 * Severity levels for user messages; the base controller uses Info and Error.
 */
namespace quaneLin.Core3.Mvc
{
	public enum UserMessageType { Info, Error, Warn };
}
