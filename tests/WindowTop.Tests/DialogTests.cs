using System;
using WindowTop.Helpers;
using Xunit;

namespace WindowTop.Tests
{
    public class DialogTests
    {
        // The dialogs' check boxes run through WpfEventExecutor: a handler that threw must not leave it refusing the next one.
        [Fact]
        public void EventExecutor_RunsAgainAfterAnActionThrew()
        {
            var executor = new WpfEventExecutor();
            executor.SetLoaded();
            Assert.Throws<InvalidOperationException>(() => executor.Execute(() => throw new InvalidOperationException()));

            var ran = false;
            executor.Execute(() => ran = true);

            Assert.True(ran);
        }
    }
}
