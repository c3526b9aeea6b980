using System;

namespace PellaDex.Setup.Operations;

// Reports progress by calling the handler on the reporting thread.
public sealed class InlineProgress<TValue> : IProgress<TValue>
{
	private readonly Action<TValue> _handler;

	public InlineProgress(Action<TValue> handler)
	{
		_handler = handler;
	}

	/// <summary>
	/// Unlike Progress&lt;T&gt;, nothing is posted elsewhere, and handler exceptions reach the
	/// reporter.
	/// </summary>
	public void Report(TValue value) => _handler(value);
}
