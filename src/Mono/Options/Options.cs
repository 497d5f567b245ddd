/*
 * Declares a generic key/value callback delegate and a three-state option-value enum.
 */
namespace Mono.Options
{
	public delegate void OptionAction<TKey, TValue> (TKey key, TValue value);

	public enum OptionValueType
	{
		None,
		Optional,
		Required,
	}
}
