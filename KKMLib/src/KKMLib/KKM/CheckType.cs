namespace KKMLib.KKM;
/// <summary>
/// Тип чека
/// </summary>
public enum CheckType
{
	/// <summary>
	/// Income is 0 and Return is 1 by position, so keep this order if values are stored.
	/// </summary>
	Income,
	Return
}
