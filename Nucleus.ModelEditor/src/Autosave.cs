using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Nucleus.Common.Input;
using Nucleus.Types;
using Nucleus.UI;
using Nucleus.UI.Elements;

namespace Nucleus.ModelEditor;

/// <summary>
/// Writes the serialized model to a per-file autosave in the background after idle time, and finds
/// leftover autosaves at startup.
/// </summary>
public class Autosave
{
    /// <summary>
    /// Write once the model has seen no changes for this long, i.e. possibly at least
    /// for this long after an action has completed (e.g. dropped a point), but could
    /// definitely be thereafter.
    /// </summary>
    public const double IDLE_SECONDS = 2;

    /// <summary>
    /// Don't write any more often than this.  Writes are only done when the model's
    /// version has increased.
    /// </summary>
    public const double MIN_INTERVAL_SECONDS = 30;

    private const string SOURCE_EXT = ".source";

    private ModelEditor ng;
    private int seenVersion;
    private int writtenVersion;
    private double lastChange;
    private double lastWrite;
    private Task? writing;
    public Autosave( ModelEditor editor )
    {
        this.ng = editor;
        // Starts at -1 so the first Think always records a change time.
        this.seenVersion = -1;
        this.writtenVersion = -1;
        // MinValue lets the first write happen without waiting out the minimum interval.
        this.lastWrite = double.MinValue;
    }

    public static string Folder => Path.Combine( AppContext.BaseDirectory, "modelsrc", "autosave" );

    public static string PathFor( string? diskPath )
    {
        if( diskPath == null )
        {
            return Path.Combine( Folder, "untitled.nm4src" );
        }

        // The hash prefix keeps same-named files from different folders apart; the path is
        // lower-cased so differently cased paths to one file share an autosave.
        var path = Path.GetFullPath( diskPath ).ToLowerInvariant();

        return Path.Combine(
                Folder,
                $"{Path.GetFileNameWithoutExtension( diskPath )}_{Convert.ToHexString( SHA1.HashData( Encoding.UTF8.GetBytes( path ) ) )[ ..8 ]}.nm4src" );
    }

    /// <summary>
    /// Called each main loop iteration while an editable interface is displayed.
    /// </summary>
    public void Think( double curtime, bool mouseHeld )
    {
        var version = this.ng.Actions.Version;
        if( version != this.seenVersion )
        {
            // Restarts the idle interval.
            this.seenVersion = version;
            this.lastChange = curtime;
        }

        // No write while the mouse is held, so a drag in progress isn't saved halfway.
        if( !this.ng.HasUnsavedChanges || version == this.writtenVersion || mouseHeld )
        {
            return;
        }

        if( curtime - this.lastChange < IDLE_SECONDS || curtime - this.lastWrite < MIN_INTERVAL_SECONDS )
        {
            return;
        }

        if( this.writing != null && !this.writing.IsCompleted )
        {
            // Pick up any changes made during that write next interval.
            return;
        }

        this.Write();
        this.lastWrite = curtime;
    }

    public void Write()
    {
        var path = PathFor( this.ng.File.DiskPath );

        var source = this.ng.File.DiskPath ?? "";

        // Synchronous, so the model on disk is the one that
        // was current when the write was triggered (unless a new write is triggered after it).
        var json = this.ng.File.Serialize();
        // Recorded before the background write, so a version bumped during the write still differs
        // and is written later.
        this.writtenVersion = this.ng.Actions.Version;

        this.writing = Task.Run(
                () =>
                {
                    try
                    {
                        Directory.CreateDirectory( Folder );

                        // Temporary first, so an interrupted write can't truncate the existing autosave.
                        var tmp = path + ".tmp";
                        File.WriteAllText( tmp, json );
                        // Overwrite-move replaces the old autosave in one step.
                        File.Move( tmp, path, true );
                        // Holds the original disk path, or an empty string for an untitled model,
                        // which FindLeftovers reads back as null.
                        File.WriteAllText( path + SOURCE_EXT, source );
                    }
                    catch( Exception e )
                    {
                        // Don't let a failure to autosave interrupt the editor.
                        Logs.Warn( $"Autosave failed: " + e.Message );
                    }
                } );
    }

    /// <summary>
    /// Called once the user has chosen to Save As..., Discard Changes or chosen to lose the
    /// unsaved copy to open another missing file, as the autosave will no longer be wanted.
    /// </summary>
    public void Delete( string? diskPath )
    {
        // Let a pending write finish first, so it can't recreate the files afterwards.
        this.writing?.Wait();
        // Reset so the next change is written even if its version equals the last one written.
        this.writtenVersion = -1;

        var path = PathFor( diskPath );
        try
        {
            if( File.Exists( path ) )
            {
                File.Delete( path );
            }
            if( File.Exists( path + SOURCE_EXT ) )
            {
                File.Delete( path + SOURCE_EXT );
            }
        }
        catch( Exception e )
        {
            Logs.Warn( $"Couldn't remove autosave: " + e.Message );
        }
    }

    public record Leftover( string AutosavePath, string? SourcePath, DateTime Time );

    public static List<Leftover> FindLeftovers()
    {
        if( !Directory.Exists( Folder ) )
        {
            return new();
        }

        var found = new List<Leftover>();
        foreach( var path in Directory.GetFiles( Folder, "*.nm4src" ) )
        {
            string? source = null;
            if( File.Exists( path + SOURCE_EXT ) )
            {
                source = File.ReadAllText( path + SOURCE_EXT ).Trim();
                if( source.Length == 0 )
                {
                    source = null;
                }
            }

            found.Add( new Leftover( path, source, File.GetLastWriteTime( path ) ) );
        }

        // Indices are sorted newest first, with ties kept in directory order.
        var sorted = new List<int>( found.Count );
        for( var i = 0; i < found.Count; i++ )
        {
            sorted.Add( i );
        }
        sorted.Sort( (first, second) =>
        {
            var time = found[ second ].Time.CompareTo( found[ first ].Time );
            return time != 0 ? time : first.CompareTo( second );
        } );

        var leftovers = new List<Leftover>( found.Count );
        foreach( var i in sorted )
        {
            leftovers.Add( found[ i ] );
        }
        return leftovers;
    }

    public Window? OfferRecovery( Element root )
    {
        var leftovers = FindLeftovers();
        if( leftovers.Count == 0 )
        {
            return null;
        }

        var window = new Window( root )
        {
            Title = "Recover unsaved work",
            Size = new( 640, 100 + 44 * leftovers.Count ),
        };
        window.Center();
        window.MakePopup();

        new Label( window ){
                Dock = Dock.Top, Size = new( 48 ), TextSize = 20,
                Text = "The editor closed with unsaved changes. Recover them?",
            };

        foreach( var leftover in leftovers )
        {
            var row = new Panel( window )
            {
                Dock = Dock.Top, Size = new( 40 ),
                DockMargin = RectangleF.TLRB( 4, 8, 8, 0 ),
                DockPadding = RectangleF.TLRB( 4 ),
            };

            new Button( row, "Discard" )
            {
                    Dock = Dock.Right, Size = new( 110 ),
                    DockMargin = RectangleF.TLRB( 0, 4, 0, 0 ),
                }.OnButtonClick += (_, _) =>
            {
                DeleteFiles( leftover.AutosavePath );
                row.Remove();
                // Rescans the disk instead of counting rows, so the window closes once no autosave
                // files are left.
                if( FindLeftovers().Count == 0 )
                {
                    window.Remove();
                }
            };
            new Button( row, "Recover" )
            {
                    Dock = Dock.Right, Size = new( 110 ),
                    DockMargin = RectangleF.TLRB( 0, 4, 0, 0 ),
                }.OnButtonClick += (_, _) =>
            {
                this.ng.Recover( leftover );
                window.Remove();
            };
            var label = new Label( row ){ Dock = Dock.Fill, TextSize = 18 };

            var name = leftover.SourcePath == null ? "Untitled" : Path.GetFileName( leftover.SourcePath );
            label.Text = $"{name}  ({leftover.Time:g})";
            label.TooltipText = leftover.SourcePath ?? "Never saved";
        }

        return window;
    }

    /// <summary>
    /// A missing autosave file isn't an error for File.Delete, so only the companion file needs an
    /// existence check.
    /// </summary>
    private static void DeleteFiles( string autosavePath )
    {
        try
        {
            File.Delete( autosavePath );
            if( File.Exists( autosavePath + SOURCE_EXT ) )
            {
                File.Delete( autosavePath + SOURCE_EXT );
            }
        }
        catch( Exception e )
        {
            Logs.Warn( $"Couldn't remove autosave: " + e.Message );
        }
    }
}
