using WindowTop.Helpers;
using Xunit;

namespace WindowTop.Tests
{
    public class DialogTests
    {
        // The dialogs set their check boxes from the settings before SetLoaded; that must not write the settings back.
        [Fact]
        public void EventExecutor_RunsOnlyAfterLoadedAndNotWithinItself()
        {
            var executor = new WpfEventExecutor();
            var runs = 0;
            executor.Execute(() => runs++);
            executor.SetLoaded();
            executor.Execute(() => { runs++; executor.Execute(() => runs++); });
            Assert.Throws<System.InvalidOperationException>(() => executor.Execute(() => throw new System.InvalidOperationException()));
            executor.Execute(() => runs++);

            Assert.Equal(2, runs);
        }
    }
}
