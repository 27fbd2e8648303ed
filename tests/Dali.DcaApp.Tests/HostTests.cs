/*
 * Tests the per-project context registry and the project notes: DcaContext hands out one item per
 * project name until it is removed, and ContextItem keeps its notes as UTF-8 bytes in the
 * project's add-in data, so a new item on the same project reads them back.
 */
using System.Xml;
using Knx.Ets.Sdk.AddIns.AddInViews;
using Knx.Ets.Sdk.Project;
using Xunit;

namespace Dali.DcaApp.Tests
{
    public class HostTests
    {
        /// <summary>
        /// A plain settable context lets each test pass a project, or none, without the ETS host.
        /// </summary>
        private class InitContext : IInitializationContext
        {
            public Project Project { get; set; }
            public XmlDocument Configuration { get; set; }
            public XmlDocument UserConfiguration { get; set; }
            public IHostNotification HostNotification { get; set; }
        }

        [Fact]
        public void ContextIsKeptOncePerProjectUntilRemoved()
        {
            var lProject = new Project("ContextTest");
            var lFirst = DcaContext.Add(new InitContext { Project = lProject });
            Assert.NotNull(lFirst);
            Assert.Same(lProject, lFirst.Project);
            Assert.Same(lFirst, DcaContext.Add(new InitContext { Project = new Project("ContextTest") }));
            // A context without a project gives null rather than an item.
            Assert.Null(DcaContext.Add(new InitContext()));

            lFirst.Remove();
            var lAgain = DcaContext.Add(new InitContext { Project = lProject });
            Assert.NotNull(lAgain);
            Assert.NotSame(lFirst, lAgain);
            // The registry is static, so the test removes its item to leave nothing behind for
            // other tests.
            lAgain.Remove();
        }

        [Fact]
        public void ProjectNotesAreStoredInTheProject()
        {
            var lProject = new Project("NotesTest");
            var lContext = new ContextItem(new InitContext { Project = lProject });
            Assert.Equal(string.Empty, lContext.ProjectNotes);

            // Each += reads the stored notes, appends and writes the whole text back; the ä checks
            // that a multibyte character survives.
            lContext.ProjectNotes += "first ä\n";
            lContext.ProjectNotes += "second\n";

            Assert.Equal("first ä\nsecond\n", System.Text.Encoding.UTF8.GetString(lProject.AddinData[ContextItem.ProjectNotesId].Data));
            Assert.Equal("first ä\nsecond\n", new ContextItem(new InitContext { Project = lProject }).ProjectNotes);
        }
    }
}
