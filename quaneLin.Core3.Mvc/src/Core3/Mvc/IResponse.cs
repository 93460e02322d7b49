/*
 * Response contracts that pair user messages with a single value, or with a sequence and its
 * count.
 */
namespace quaneLin.Core3.Mvc
{
	public interface IResponse
	{
		UserMessageList Messages { get; }
	}

	public interface IResponse<T> : IResponse
	{
		T Data { get; }
	}

	public interface IListResponse<T> : IResponse
	{
		System.Collections.Generic.IEnumerable<T> Data { get; }
		int Count { get; }
	}

}
