/*
 * Option value requirement kinds and a two-argument key/value callback delegate.
 */
namespace Mono.Options
{
	public enum OptionValueType {
		None,
		Optional,
		Required,
	}

    public delegate void OptionAction<TKey, TValue>(TKey key, TValue value);
}
