namespace KKMLib.KKM;
/// <summary>
/// Перечисление поддерживаемых драйверов ККМ
/// </summary>
public enum KKMDriverType
{
	/// <summary>
	/// ATOL 10 драйвер
	/// </summary>
	Atol = 0,

	/// <summary>
	/// ШТРИХ-М драйвер
	/// </summary>
	ShtrihM = 1,

	/// <summary>
	/// Термопринтер
	/// </summary>
	Termoprinter = 2
}
