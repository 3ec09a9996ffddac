/*
 * Drives the snippet view model through its commands and checks each result against the app-wide
 * data service. The tests cover folder and snippet create, rename, save and delete, moving a
 * snippet between folders, and an export then import round trip. After CreateFolderCommand the
 * tests read SelectedFolder as the folder just created. Because the data service is shared, the
 * folder list can still hold folders left by earlier tests.
 */
using Copyra.Services;
using Copyra.ViewModels;
using Xunit;

namespace Copyra.Tests;

public class SnippetViewModelTests
{
    private readonly SnippetViewModel _vm = App.GetService<SnippetViewModel>();
    private readonly IDataService _data = App.GetService<IDataService>();

    /// <summary>
    /// xUnit builds a new instance for every test and a constructor cannot await, so the view
    /// model's initialization is blocked on here before any command runs.
    /// </summary>
    public SnippetViewModelTests()
    {
        _vm.InitializeAsync().GetAwaiter().GetResult();
    }

    [Fact]
    public void FoldersAndSnippetsAreCreatedRenamedAndDeleted()
    {
        _vm.CreateFolderCommand.Execute("vm-folder");
        // The folder is captured before RenameFolderCommand runs, because that command acts on the
        // selected folder, and the captured id is then looked up in the data service.
        var folder = _vm.SelectedFolder!;
        _vm.RenameFolderCommand.Execute("vm-renamed");
        Assert.Equal("vm-renamed", _data.GetFolderWithSnippets(folder.Id.ToString())!.Title);

        _vm.CreateSnippetCommand.Execute(null);
        Assert.True(_vm.IsEditing);
        _vm.EditingTitle = "greeting";
        _vm.EditingContent = "hello";
        _vm.SaveSnippetCommand.Execute(null);
        var snippet = _data.GetSnippet(_vm.SelectedSnippet!.Id.ToString())!;
        Assert.Equal(("greeting", "hello"), (snippet.Title, snippet.Content));
        Assert.Single(folder.Snippets);

        var raised = new List<string?>();
        _vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        _vm.DeleteSnippetCommand.Execute(null);
        Assert.Null(_data.GetSnippet(snippet.Id.ToString()));
        Assert.True(_vm.IsSnippetsEmpty);
        // The listener is attached only after the save, so the list holds just the notifications
        // raised by the two deletes.
        Assert.Contains(nameof(SnippetViewModel.IsSnippetsEmpty), raised);

        _vm.DeleteFolderCommand.Execute(null);
        Assert.Null(_data.GetFolderWithSnippets(folder.Id.ToString()));
        Assert.DoesNotContain(_vm.Folders, f => f.Id == folder.Id);
        Assert.Contains(nameof(SnippetViewModel.IsFoldersEmpty), raised);
    }

    [Fact]
    public void MovingASnippetPutsItInTheTargetFolder()
    {
        _vm.CreateFolderCommand.Execute("move-target");
        var target = _vm.SelectedFolder!;
        _vm.CreateFolderCommand.Execute("move-source");
        var source = _vm.SelectedFolder!;
        _vm.CreateSnippetCommand.Execute(null);
        var snippet = _vm.SelectedSnippet!;

        _vm.MoveSnippetCommand.Execute(target);

        Assert.Equal(target.Id, _data.GetSnippet(snippet.Id.ToString())!.FolderId);
        Assert.Empty(source.Snippets);
        Assert.Contains(target.Snippets, s => s.Id == snippet.Id);
        // A moved snippet no longer belongs to the shown folder, so the selection is expected to
        // be cleared.
        Assert.Null(_vm.SelectedSnippet);
    }

    [Fact]
    public void ExportedSnippetsImportAsNewFoldersShownInTheList()
    {
        _vm.CreateFolderCommand.Execute("vm-export");
        _vm.CreateSnippetCommand.Execute(null);
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");

        _vm.ExportSnippetsCommand.Execute(file);
        var before = _vm.Folders.Count;
        _vm.ImportSnippetsCommand.Execute(file);

        // The export is expected to cover every folder in the list, and the import to add each one
        // again as a new folder rather than merging. With 5 folders before the import, 10 are
        // expected afterwards, including two titled "vm-export" that hold one snippet each.
        Assert.Equal(before * 2, _vm.Folders.Count);
        Assert.Contains(_vm.SelectedFolder, _vm.Folders);
        Assert.Equal(2, _vm.Folders.Count(f => f.Title == "vm-export"));
        Assert.All(_vm.Folders.Where(f => f.Title == "vm-export"), f => Assert.Single(f.Snippets));
    }
}
