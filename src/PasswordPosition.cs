/*
 * Named placements for a password around a command and its arguments.
 */
namespace IxmeZo.Avsm
{
	public enum PasswordPosition
	{
		NotUsed,
		BeforeCommand,
		AfterCommand,
		AfterFirstArgument
	}
}
