/*
 * Exposes a web API that scans a directory tree, stores per-folder totals and reports scan
 * progress and results. EnumerateCountAndSize holds an exclusive marker file for the length of a
 * scan, stores the number of directories in the first CheckStatus row and saves one FileItem per
 * folder as it goes. Status reads that marker and compares the saved FileItem count with the
 * stored total to give a percentage. Report returns up to 300 stored items in a chosen order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using fileinfo.web.core.Data;
using fileinfo.web.core.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace fileinfo.web.core.Controllers
{
    [Route("api/[controller]/[action]")]
    [ApiController]
    public class FileController : ControllerBase
    {
        public FileController(IWebHostEnvironment env, AppDbContext context)
        {
            _env         = env;
            _context     = context;
            // Both paths are derived from the content root, so the marker file's location is the
            // same for every request and every controller instance.
            _dataPath    = Path.Combine(_env.ContentRootPath, "Data");
            _checkingPath = Path.Combine(_dataPath, "fileinfochecking");
        }

        private string  _dataPath { get; }
        private string  _checkingPath { get; }
        private IWebHostEnvironment _env { get; }
        private AppDbContext        _context { get; }

        [HttpGet]
        public string RootPath()
        {
            // The lazy group captures from the start of the path up to the first "\www" segment
            // after h:\root\home\ and some non-empty name.
            string pattern = @"^(h:\\root\\home\\.+?\\www)";

            string path = _env.ContentRootPath;

            Regex  regex = new Regex( pattern );
            Match  match = regex.Match( path );
            // If the pattern doesn't match, the group is unsuccessful and its Value is an empty
            // string.
            return match.Groups[ 1 ].Value;
        }

        [HttpGet]
        public async Task<CheckStatus> Status()
        {
            CheckStatus checkStatus = new CheckStatus
                                      {
                                          IsChecking = false,
                                          Percent    = 0
                                      };

            // The marker file exists only while a scan holds it open, because the scan deletes it
            // on close.
            checkStatus.IsChecking = System.IO.File.Exists( _checkingPath );

            if ( _context.CheckStatuses.Any() )
            {
                CheckStatus storedStatus = await _context.CheckStatuses.OrderBy( x => x.Id ).FirstAsync();
                // The stored row's Percent field holds the total number of directories written by
                // the scan, not a percentage.
                double      total = storedStatus.Percent;
                double      count = await _context.FileItems.CountAsync();

                // For example, 50 saved items out of 200 directories gives 50 / 200 * 100 = 25.
                checkStatus.Percent = ( count / total ) * 100;
            }


            return checkStatus;
        }

        [HttpGet]
        public async Task<IEnumerable<FileItem>> Report( string sortBy )
        {
            List<FileItem> files = new List<FileItem>();

            // Any sortBy other than "items" or "size", null included, falls back to ordering by
            // Id.
            switch ( sortBy )
            {
                case "items":
                    files = await _context.FileItems
                                          .OrderByDescending( x => x.FolderCount + x.FileCount )
                                          .Take( 300 ).ToListAsync();
                    break;

                case "size":
                    files = await _context.FileItems
                                          .OrderByDescending( x => x.Length ).Take( 300 ).ToListAsync();
                    break;

                default:

                    files = await _context.FileItems
                                          .OrderBy( x => x.Id ).Take( 300 ).ToListAsync();
                    break;
            }


            return files;
        }

        [HttpPost]
        public async Task<IActionResult> EnumerateCountAndSize( EnumerateAction action )
        {


            FileStream fileStream;

            try
            {
                // Create the checking file only where none exists, so that two scans can't both start
                fileStream = new FileStream( _checkingPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096,
                                             FileOptions.DeleteOnClose );
            }
            catch ( IOException )
            {
                return Conflict();
            }

            // Disposing the stream deletes the marker file, so every return inside this block ends
            // the scan's exclusive hold.
            using ( fileStream )
            {
                // Get already existing items in database
                var existingItems = await _context.FileItems.ToListAsync();

                // With Next set, earlier results are deleted and the scan starts over; otherwise
                // folders already stored are skipped, so a stopped scan can resume.
                if ( action.Next )
                {
                    _context.RemoveRange( existingItems);
                    await _context.SaveChangesAsync();
                    existingItems.Clear();
                }

                // Get root directory information
                DirectoryInfo rootDir = new DirectoryInfo( action.Path );

                // Enumerate all directories, including the root
                var directories = rootDir.EnumerateDirectories("*", SearchOption.AllDirectories).Prepend( rootDir );

                // The directory sequence is lazy: Count walks the whole tree here, and the foreach
                // below walks it again.
                int total = 0;

                try
                {
                    // Count all directories
                    total = directories.Count();
                }
                catch ( UnauthorizedAccessException unauthorized )
                {
                    return BadRequest( unauthorized.Message );
                }

                if ( _context.CheckStatuses.Any() )
                {
                    CheckStatus storedStatus = await _context.CheckStatuses.OrderBy( x => x.Id ).FirstAsync();
                    // Storing the directory total here gives Status the denominator it divides by.
                    storedStatus.Percent                = total;
                    _context.Entry( storedStatus ).State = EntityState.Modified;
                    await _context.SaveChangesAsync();
                }
                else
                {
                    CheckStatus checkStatus = new CheckStatus
                                              {
                                                  Percent = total
                                              };
                    await _context.CheckStatuses.AddAsync( checkStatus );
                    await _context.SaveChangesAsync();
                }

                // foreach directory in subdirs
                foreach ( var directory in directories )
                {
                    // Matching is by FullName against items loaded before the scan started.
                    if ( !existingItems.Any( x => x.FullName == directory.FullName ) )
                    {
                        // Create a new item and setup some metadata
                        FileItem fi = new FileItem
                                      {
                                          FullName    = directory.FullName,
                                          FolderCount = directory.EnumerateDirectories("*", SearchOption.AllDirectories).Count(),
                                          FileCount   = directory.EnumerateFiles("*", SearchOption.AllDirectories).Count(),
                                          Length      = directory.EnumerateFiles("*", SearchOption.AllDirectories)
                                                                 .Sum( y => y.Length )
                                      };

                        // Add to database and save
                        await _context.FileItems.AddAsync( fi );
                        // Saving after each folder lets Status see progress while the scan is
                        // still running.
                        await _context.SaveChangesAsync();

                        // Write a timestamp to the checking file
                        byte[] msg = Encoding.UTF8.GetBytes( DateTime.Now.ToString() );
                        // Each new item appends a timestamp to the marker file, which shows when
                        // the scan last made progress.
                        fileStream.Write( msg, 0, msg.Length );
                    }
                }
            }

            return Ok();
        }
    }
}
