/*
 * Checks that the site store writes sites to sites.json and their three secrets to the credential
 * store, and that a second store on the same folder reads both back. The tests cover keeping a
 * saved secret when null is passed, one Changed event per save, and Remove clearing the site and
 * its secrets.
 */
using ObserverFtp.Core;
using ObserverFtp.Core.Sites;

namespace ObserverFtp.Tests;

/// <summary>Sites and their passwords as the app saves them, in the password store it uses.</summary>
public class SiteStoreTests
{
    /// <summary>
    /// xUnit makes a new class instance per test, so each test gets its own temporary data folder.
    /// </summary>
    private readonly AppPaths _paths = new(Directory.CreateTempSubdirectory().FullName, "");

    private SiteStore Store() => new(_paths, WindowsCredentialStore.ForThisRun());

    [Fact]
    public void SavedSite_IsFoundWithItsSecretsByAnotherStore_AndNoSecretReachesTheFile()
    {
        var site = new Site { Name = "shop", Host = "ftp.example.com", Protocol = Protocol.Sftp };
        var store = Store();
        int changes = 0;
        store.Changed += (_, _) => changes++;

        store.Save(site, "pass-1", "phrase-1", "ssh-1");

        var other = Store();
        Assert.Equal("shop", other.Find(site.Id)!.Name);
        Assert.Equal(Protocol.Sftp, other.Sites.Single().Protocol);
        Assert.Equal(("pass-1", "phrase-1", "ssh-1"),
            (other.GetPassword(site.Id), other.GetKeyPassphrase(site.Id), other.GetSshPasswordOverride(site.Id)));
        string json = File.ReadAllText(Path.Combine(_paths.DataDir, "sites.json"));
        Assert.DoesNotContain("pass-1", json);
        Assert.DoesNotContain("phrase-1", json);
        Assert.DoesNotContain("ssh-1", json);
        // One Save raises Changed once.
        Assert.Equal(1, changes);
    }

    [Fact]
    public void NullSecretKeepsTheSavedOne_AndRemoveDropsTheSiteAndItsSecrets()
    {
        var site = new Site { Name = "blog" };
        var store = Store();
        store.Save(site, "old", null, null);
        site.Name = "blog renamed";
        // A null password keeps "old" while the new SSH password is stored.
        store.Save(site, null, null, "ssh");

        var other = Store();
        Assert.Equal("blog renamed", other.Sites.Single().Name);
        Assert.Equal("old", other.GetPassword(site.Id));
        Assert.Null(other.GetKeyPassphrase(site.Id));

        other.Remove(site.Id);

        Assert.Empty(Store().Sites);
        // The first store, which did not remove anything, also finds no secrets afterwards.
        Assert.Null(store.GetPassword(site.Id));
        Assert.Null(store.GetSshPasswordOverride(site.Id));
    }
}
