/*
 * With no explicit values, Scelto is 0 and Revocato is 1 for COM callers.
 */
namespace CalreMex
{
	public enum StatoPazienti
	{
		Scelto,
		Revocato
	}
}
