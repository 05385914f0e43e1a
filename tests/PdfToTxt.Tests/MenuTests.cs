/*
 * Runs the built program in its --test mode and reads each menu switch's result from the log it
 * writes. The explorer test reuses one folder, so register, fix and unregister act in order on the
 * same per-test HOME. The store test points IZ_STORE_STATE at a folder and expects a menu_off
 * marker file to appear on off and disappear on on.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace PdfToTxt.Tests
{
    /// <summary>탐색기 우클릭 메뉴(Mono는 레지스트리를 파일로 둔다)와 스토어판 메뉴 스위치.</summary>
    public class MenuTests
    {
        [Fact]
        public void ExplorerMenuIsRegisteredAndUnregistered()
        {
            string dir = Run.NewDir();
            string log = Run.Test(dir, "menu=register");
            Assert.Contains("menu=" + Run.Exe + "\t", log);
            log = Run.Test(dir, "menu=fix");
            Assert.Contains("menu=" + Run.Exe + "\t", log);
            log = Run.Test(dir, "menu=unregister");
            Assert.Contains("menu=(none)\t", log);
        }

        [Fact]
        public void StoreMenuTurnsOffAndOn()
        {
            string dir = Run.NewDir(), state = Path.Combine(dir, "state");
            var env = new Dictionary<string, string> { { "IZ_STORE_STATE", state } };
            string log = Run.Test(dir, env, out _, "storemenu=off");
            Assert.Contains("storemenu=off\tdir=" + state, log);
            Assert.True(File.Exists(Path.Combine(state, "menu_off")));
            log = Run.Test(dir, env, out _, "storemenu=on");
            Assert.Contains("storemenu=on\tdir=" + state, log);
            Assert.False(File.Exists(Path.Combine(state, "menu_off")));
        }
    }
}
