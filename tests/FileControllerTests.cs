/*
 * Integration tests that run the whole web program in memory and call its scan, report, status and
 * root-path endpoints over HTTP against a small folder tree built under the temp path. Each test
 * gets a client and its own SQLite file through NewClient, scans with Scan, then reads stored
 * folders with Report and compares them by path relative to the tree root through Name. The
 * constructor builds the tree, and Dispose stops the host and deletes the tree and databases
 * together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using fileinfo.web.core.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace fileinfo.web.core.Tests
{
    // All tests stay in this one class: they share the program's Data/fileinfochecking flag file.
    public class FileControllerTests : IDisposable
    {
        public FileControllerTests()
        {
            // A fresh GUID folder per instance keeps each test's tree and databases apart from the
            // others.
            _temp = Path.Combine( Path.GetTempPath(), "fileinfo-tests-" + Guid.NewGuid() );
            _root = Path.Combine( _temp, "tree" );

            // tree: 10 bytes, big/ 1000 bytes, many/ 1 + 1 bytes and the empty x/, y/, z/
            foreach ( string folder in new[] { "big", "many/x", "many/y", "many/z" } )
            {
                // CreateDirectory also creates missing parents, so "many" exists through "many/x".
                Directory.CreateDirectory( Path.Combine( _root, folder ) );
            }

            // Sizes give distinct totals: the root holds 10 + 1000 + 1 + 1 = 1012 bytes.
            File.WriteAllBytes( Path.Combine( _root, "f" ), new byte[ 10 ] );
            File.WriteAllBytes( Path.Combine( _root, "big", "f" ), new byte[ 1000 ] );
            File.WriteAllBytes( Path.Combine( _root, "many", "f1" ), new byte[ 1 ] );
            File.WriteAllBytes( Path.Combine( _root, "many", "f2" ), new byte[ 1 ] );
        }

        private string _temp { get; }
        private string _root { get; }
        /// <summary>
        /// Set by NewClient and read afterwards to reach the running host's services.
        /// </summary>
        private WebApplicationFactory<Program> _factory { get; set; }

        // xunit makes a new instance for each test, so each test gets one program on its own database
        private HttpClient NewClient()
        {
            // The database sits under _temp so Dispose deletes it with the tree.
            string database = Path.Combine( _temp, Guid.NewGuid() + ".db" );

            _factory = new WebApplicationFactory<Program>()
                .WithWebHostBuilder( builder => builder.UseSetting( "ConnectionStrings:Default", "Data Source=" + database ) );
            return _factory.CreateClient();
        }

        private static Task<HttpResponseMessage> Scan(HttpClient client, string path, bool next) =>
            client.PostAsJsonAsync( "/api/File/EnumerateCountAndSize", new { path, next } );

        private static Task<List<FileItem>> Report(HttpClient client, string sortBy) =>
            client.GetFromJsonAsync<List<FileItem>>( "/api/File/Report?sortBy=" + sortBy );

        /// <summary>
        /// The root itself maps to ".", and backslashes become slashes so expected names read the
        /// same on every platform.
        /// </summary>
        private string Name(FileItem item) => Path.GetRelativePath( _root, item.FullName ).Replace( '\\', '/' );

        [Fact]
        public async Task EnumerateCountAndSize_RecordsEachFolder()
        {
            HttpClient client = NewClient();

            Assert.Equal( HttpStatusCode.OK, ( await Scan( client, _root, true ) ).StatusCode );

            // Sorted ordinally so the check does not depend on the order the report returns.
            List<string> items = ( await Report( client, "" ) )
                                 .Select( x => $"{Name( x )} {x.FolderCount} {x.FileCount} {x.Length}" )
                                 .OrderBy( x => x, StringComparer.Ordinal ).ToList();
            // The root counts 5 folders (big, many, many/x, many/y, many/z), 4 files and 1012
            // bytes; many counts its 3 empty subfolders and two 1-byte files.
            Assert.Equal( new[] { ". 5 4 1012", "big 0 1 1000", "many 3 2 2", "many/x 0 0 0", "many/y 0 0 0", "many/z 0 0 0" },
                          items );
        }

        [Fact]
        public async Task Report_OrdersBySizeItemsOrId()
        {
            HttpClient client = NewClient();
            await Scan( client, _root, true );

            // By size the root (1012) leads big (1000), then many (2); by counts the root (5
            // folders, 4 files) leads many (3, 2), then big (0, 1). Only three are checked because
            // the empty x, y and z tie at zero.
            Assert.Equal( new[] { ".", "big", "many" }, ( await Report( client, "size" ) ).Take( 3 ).Select( Name ) );
            Assert.Equal( new[] { ".", "many", "big" }, ( await Report( client, "items" ) ).Take( 3 ).Select( Name ) );

            // An empty sortBy is expected to fall back to ascending Id, with the root stored
            // first.
            List<FileItem> byId = await Report( client, "" );
            Assert.Equal( ".", Name( byId[ 0 ] ) );
            Assert.Equal( byId.Select( x => x.Id ).OrderBy( x => x ), byId.Select( x => x.Id ) );
        }

        [Fact]
        public async Task Status_AfterScan_IsHundredPercentAndNotChecking()
        {
            HttpClient client = NewClient();
            await Scan( client, _root, true );

            CheckStatus status = await client.GetFromJsonAsync<CheckStatus>( "/api/File/Status" );
            Assert.False( status.IsChecking );
            Assert.Equal( 100, status.Percent );
        }

        [Fact]
        public async Task ScanInProgress_StatusIsChecking_AndScanAnswersConflict()
        {
            HttpClient client = NewClient();
            string     flag   = Path.Combine( _factory.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath,
                                              "Data", "fileinfochecking" );

            // Only the file's presence matters, so it is written empty.
            File.WriteAllText( flag, "" );
            try
            {
                Assert.True( ( await client.GetFromJsonAsync<CheckStatus>( "/api/File/Status" ) ).IsChecking );
                Assert.Equal( HttpStatusCode.Conflict, ( await Scan( client, _root, true ) ).StatusCode );
            }
            finally
            {
                // Deleted in finally even when an assertion fails, since every test here shares
                // this flag and would otherwise see a running scan and get Conflict.
                File.Delete( flag );
            }
        }

        [Fact]
        public async Task Next_FalseKeepsAndAddsNewFolders_TrueReplaces()
        {
            HttpClient client = NewClient();
            // Stores four folders: many and its x, y and z.
            await Scan( client, Path.Combine( _root, "many" ), true );
            List<FileItem> first = await Report( client, "" );

            await Scan( client, _root, false );
            List<FileItem> kept = await Report( client, "" );
            // Six means no duplicates: the four stored folders stay and only the root and big are
            // added.
            Assert.Equal( 6, kept.Count );
            Assert.Equal( first.Select( x => x.Id ), kept.Take( 4 ).Select( x => x.Id ) );

            // Next true drops earlier rows, leaving only the folder just scanned.
            await Scan( client, Path.Combine( _root, "big" ), true );
            Assert.Equal( new[] { "big" }, ( await Report( client, "" ) ).Select( Name ) );
        }

        [Fact]
        public async Task RootPath_IsTheWwwRootOfTheContentRoot_ElseEmpty()
        {
            HttpClient client = NewClient();

            // The test host's content root is expected to contain no www folder, so the answer is
            // empty.
            Assert.Equal( "", await client.GetStringAsync( "/api/File/RootPath" ) );

            _factory.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath = @"h:\root\home\someone\www\site";
            // The endpoint should cut the content root back to its www folder, dropping the
            // trailing site segment.
            Assert.Equal( @"h:\root\home\someone\www", await client.GetStringAsync( "/api/File/RootPath" ) );
        }

        public void Dispose()
        {
            // Null only if NewClient was never called.
            _factory?.Dispose();
            // Recursive delete removes the tree and every test database, after the host is
            // disposed.
            Directory.Delete( _temp, true );
        }
    }
}
