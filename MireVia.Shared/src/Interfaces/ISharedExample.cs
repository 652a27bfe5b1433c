/*
 * Declares a one-method contract that takes two integers and returns an integer.
 */
namespace MireVia.Shared.Interfaces;
	public interface ISharedExample
	{
		int Add(int a, int b);
	}
