using System;

namespace Lantaria.Pod.PreProcessor.Exceptions
{
	/// <summary>
	/// Exception thrown when an allocation fails.
	/// </summary>
	class AllocationException : Exception
	{
		public AllocationException(string message) : base(message)
		{
		}

	}
}
