using System;

namespace Lantaria.Pod.PreProcessor.Exceptions
{
	/// <summary>
	/// Exception thrown when a verification fails.
	/// </summary>
	class VerificationException : Exception
	{
		public VerificationException(string message) : base(message)
		{
		}
	}
}
