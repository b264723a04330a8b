/*
 * Checks that WarnOnce logs a key's message once, stays silent on repeats, and logs it again after
 * AbLogOnceExtensions.Reset clears that key.
 */
using Controller.Helpers;
using Xunit;

namespace Controller.Tests
{
	public class AbLogOnceExtensionsTests
	{
		[Fact]
		public void LogOnce_SuppressesARepeatUntilItIsReset()
		{
			var log = new ListLog();

			log.WarnOnce("disk-full", "The disk is full.");
			log.WarnOnce("disk-full", "The disk is full.");
			Assert.Single(log.Messages);

			AbLogOnceExtensions.Reset("disk-full");
			log.WarnOnce("disk-full", "The disk is full.");
			Assert.Equal(2, log.Messages.Count);
		}
	}
}
