/*
 * Lists three payment device kinds, numbered 0 to 2 in declaration order.
 */
namespace KKMLib.Logic;

public enum PaymentDeviceType
{
	Sberbank,
	Arcus,
	Inpass,
}
