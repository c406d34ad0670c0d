/*
 * Checks how IntegrationToolException builds Message, ErrorSource, ErrorCode and InnerException,
 * both from an IntegrationError and through its two static creators.
 */
using System;

using Tool.ExceptionClasses;
using Xunit;

namespace Tool.Tests
{
    public class IntegrationToolExceptionTests
    {
        [Fact]
        public void MessageJoinsErrorMessageAndDescription()
        {
            IntegrationToolException exception = new IntegrationToolException(new IntegrationError { ErrorMessage = "Failed to send message", ErrorDescription = "No credit" });

            Assert.Equal("Failed to send message: No credit", exception.Message);
        }

        [Fact]
        public void CreatorsFillMessageSourceAndDescription()
        {
            Exception inner = new InvalidOperationException("timeout");

            // CreateFromString is expected to put the operation name before " operation failed: ",
            // keep that name as ErrorSource, leave ErrorCode at 0 and hold the given exception as
            // InnerException.
            IntegrationToolException fromString = IntegrationToolException.CreateFromString("Send", "Bad input", inner);
            Assert.Equal("Send operation failed: Bad input", fromString.Message);
            Assert.Equal("Send", fromString.ErrorSource);
            Assert.Equal(0, fromString.ErrorCode);
            Assert.Same(inner, fromString.InnerException);

            // The expected text never includes the inner exception's own message ("timeout"), so
            // this creator uses a fixed description whatever the inner exception says.
            IntegrationToolException callFailed = IntegrationToolException.CreateFromCallFailedException("Ack", inner);
            Assert.Equal("Ack operation failed with an exception: The call failed", callFailed.Message);
            Assert.Equal("Ack", callFailed.ErrorSource);
            Assert.Same(inner, callFailed.InnerException);
        }
    }
}
