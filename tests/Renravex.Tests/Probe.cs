using System.Linq;
using Xunit;
namespace Renravex.Tests {
public class ProbeTests {
    public ProbeTests() { Kit.Init(); }
    [Fact] public void MainWindow() {
        using (var f = new MainForm()) {
            f.Show();
            Kit.Wait(() => false, 500);
            Kit.OnDialog<Msg>(m => m.Close());
            Assert.Equal(-1, Msg.Ask(f, "t", "hello", "A", "B"));
            Kit.Answer("B");
            Assert.Equal(1, Msg.Ask(f, "t", "hello", "A", "B"));
            System.Console.WriteLine("DATA " + Store.Dir);
        }
    }
}
}
