/*
 * Pairing result codes with explicit values, declared out of numeric order.
 */
namespace WelleNia
{
	public enum BtPairStatus
	{
		BT_PAIR_STATUS_OK = 0,
		BT_PAIR_STATUS_CANCELLED = 1223,
		BT_PAIR_STATUS_INVALID_PARAM = 87,
		BT_PAIR_STATUS_PAIRED = 259,
	}
}
