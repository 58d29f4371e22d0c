/*
 * A Windows Forms front end that renames MKV episode files from TVmaze episode data and can undo
 * each batch. Scan reads the form's settings on the UI thread and builds one Plan per file on a
 * worker thread. It resolves the show either from the chosen search match or by exact name per
 * file. Apply turns the ticked Plans into Change records and writes them to a per-batch journal
 * before each file is touched. Undo replays the newest journal that still has pending changes, in
 * reverse order. The plans list and the grid rows share one index, so a row and its Plan must stay
 * in step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace NexusRename{
public class MainForm:Form{
/// <summary>
/// chosen is the show dictionary picked in the combo, or null for per-file automatic matching. busy
/// blocks closing the form while Work runs. lastRoot is the folder of the last scan; Apply writes
/// its history there.
/// </summary>
Dictionary<string,object> chosen;bool busy;string lastRoot;
TextBox folder=new TextBox(),search=new TextBox();BlueRichText log=new BlueRichText();
Button browse=new RoundButton(),scan=new RoundButton(),find=new RoundButton(),apply=new RoundButton(),undo=new RoundButton(),openFolder=new RoundButton(),autoShow=new RoundButton();
CheckBox recursive=new CheckBox(),clear=new CheckBox(),subs=new CheckBox();ThemedCombo shows=new ThemedCombo();ThemedCombo yearMode=new ThemedCombo();BlueGrid grid=new BlueGrid();Label status=new Label();
/// <summary>
/// plans holds one entry per grid row, at the same index. matches maps each combo label to the show
/// dictionary it came from.
/// </summary>
List<Plan> plans=new List<Plan>();Dictionary<string,Dictionary<string,object>> matches=new Dictionary<string,Dictionary<string,object>>();
ProgressBar progress=new ProgressBar();
/// <summary>
/// Only the chosen folder is stored here, under the user's local application data.
/// </summary>
string settings=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"NexusRename","settings.json");
// The TVmaze API base address; NEXUSRENAME_API points it elsewhere, such as a local stand-in.
string api=Environment.GetEnvironmentVariable("NEXUSRENAME_API")??"https://api.tvmaze.com";
/// <summary>
/// Builds the layout and wires the events. Settings are loaded last, after the folder box and its
/// handlers exist.
/// </summary>
public MainForm(){
Text="Nexus Rename 0.2.3";ClientSize=new Size(1180,790);MinimumSize=new Size(1000,740);StartPosition=FormStartPosition.CenterScreen;BackColor=Palette.Background;Font=new Font("Segoe UI",10F);AutoScaleMode=AutoScaleMode.Dpi;
// Ten rows: five fixed rows, one stretching row for the grid, then four fixed rows. The controls
// added below fill these rows in order, so adding or removing one shifts every later control into
// the wrong row.
var outer=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),ColumnCount=1,RowCount=10};foreach(var h in new[]{76,46,48,46,34})outer.RowStyles.Add(new RowStyle(SizeType.Absolute,h));outer.RowStyles.Add(new RowStyle(SizeType.Percent,100));foreach(var h in new[]{52,8,94,30})outer.RowStyles.Add(new RowStyle(SizeType.Absolute,h));Controls.Add(outer);
var header=new Panel{Dock=DockStyle.Fill};header.Controls.Add(new Label{Text="A tidy episode library. Ready for VLC.",AutoSize=true,Location=new Point(0,39),ForeColor=Color.FromArgb(90,108,132)});
header.Controls.Add(new Label{Text="NEXUS RENAME",AutoSize=true,Font=new Font("Segoe UI",21F,FontStyle.Bold),ForeColor=Color.FromArgb(24,68,135),Location=new Point(0,0)});outer.Controls.Add(header);
var fp=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Margin=new Padding(0)};fp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));fp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,136));
folder.Dock=DockStyle.Fill;folder.ReadOnly=true;folder.BackColor=Color.White;folder.Margin=new Padding(0,5,12,0);browse.Text="Choose folder";browse.Dock=DockStyle.Top;fp.Controls.Add(folder);fp.Controls.Add(browse);outer.Controls.Add(fp);
var sr=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=5,Margin=new Padding(0)};sr.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,29));sr.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,118));sr.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,71));sr.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,76));sr.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,128));
search.Dock=DockStyle.Fill;search.Margin=new Padding(0,5,8,0);find.Text="Find show";find.Dock=DockStyle.Top;shows.Dock=DockStyle.Fill;shows.Margin=new Padding(8,5,8,0);shows.DropDownStyle=ComboBoxStyle.DropDownList;scan.Text="Scan folder";scan.Dock=DockStyle.Top;autoShow.Text="Auto";autoShow.Dock=DockStyle.Top;sr.Controls.Add(search);sr.Controls.Add(find);sr.Controls.Add(shows);sr.Controls.Add(autoShow);sr.Controls.Add(scan);outer.Controls.Add(sr);
var options=Row();recursive.Text="Include subfolders";recursive.Width=175;recursive.Checked=true;clear.Text="Clear MKV titles";clear.Width=165;clear.Checked=true;subs.Text="Rename subtitles";subs.Width=175;subs.Checked=true;yearMode.DropDownStyle=ComboBoxStyle.DropDownList;yearMode.Width=170;yearMode.Items.AddRange(new object[]{"Episode year","Show start year"});yearMode.SelectedIndex=0;options.Controls.AddRange(new Control[]{recursive,clear,subs,yearMode});outer.Controls.Add(options);
outer.Controls.Add(new Label{Text="show.s01e02.episode.title.year.720p.rmteam.mkv     |     Double-click a file to play it.",AutoSize=true,ForeColor=Color.FromArgb(65,81,105)});
grid.Dock=DockStyle.Fill;grid.BackgroundColor=Color.White;grid.BorderStyle=BorderStyle.None;grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;grid.RowHeadersVisible=false;grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.MultiSelect=false;grid.EnableHeadersVisualStyles=false;grid.ColumnHeadersDefaultCellStyle.BackColor=Color.FromArgb(230,237,248);grid.ColumnHeadersDefaultCellStyle.ForeColor=Color.FromArgb(35,62,98);grid.ColumnHeadersDefaultCellStyle.Font=new Font("Segoe UI",10F,FontStyle.Bold);grid.ColumnHeadersHeight=40;grid.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing;grid.CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal;grid.GridColor=Color.FromArgb(231,237,246);grid.RowTemplate.Height=36;grid.DefaultCellStyle.Padding=new Padding(4);grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(213,231,255);grid.DefaultCellStyle.SelectionForeColor=Color.FromArgb(25,55,99);grid.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(248,250,254);
// Only the Use checkbox column is editable. The other columns are read-only and not sortable,
// because sorting would break the row-to-plan index match.
grid.Columns.Add(new DataGridViewCheckBoxColumn{Name="Use",HeaderText=string.Empty,FillWeight=9,MinimumWidth=38});grid.Columns.Add(new DataGridViewTextBoxColumn{Name="Original",HeaderText="Original filename",FillWeight=37});grid.Columns.Add(new DataGridViewTextBoxColumn{Name="New",HeaderText="New filename",FillWeight=43});grid.Columns.Add(new DataGridViewTextBoxColumn{Name="Result",HeaderText="Status / episode",FillWeight=30});foreach(DataGridViewColumn c in grid.Columns){c.ReadOnly=c.Name!="Use";c.SortMode=DataGridViewColumnSortMode.NotSortable;}outer.Controls.Add(new GridScrollHost(grid));
var buttons=Row();buttons.Padding=new Padding(0,7,0,0);apply.Text="Rename checked";apply.Width=170;undo.Text="Undo latest batch";undo.Width=175;openFolder.Text="Open folder";openFolder.Width=140;buttons.Controls.AddRange(new Control[]{apply,undo,openFolder});outer.Controls.Add(buttons);
progress.Dock=DockStyle.Fill;progress.Style=ProgressBarStyle.Continuous;progress.Margin=new Padding(0);outer.Controls.Add(progress);
log.Dock=DockStyle.Fill;log.Margin=new Padding(0,8,0,4);log.Multiline=true;log.ReadOnly=true;log.ScrollBars=RichTextBoxScrollBars.None;log.BackColor=Color.White;log.BorderStyle=BorderStyle.None;log.Font=new Font("Segoe UI",9F);
outer.Controls.Add(new TextScrollHost(log,true){Margin=new Padding(0,8,0,4)});
var footer=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Margin=new Padding(0)};footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,200));status.Text="Choose a folder to begin";status.AutoSize=false;status.Dock=DockStyle.Fill;status.AutoEllipsis=true;status.ForeColor=Color.FromArgb(65,81,105);var tv=new LinkLabel{Text="TVmaze (CC BY-SA)",Font=new Font("Segoe UI",9F),AutoSize=true,TextAlign=ContentAlignment.TopLeft,Margin=new Padding(10,0,0,0)};tv.LinkClicked+=(s,e)=>Process.Start("https://www.tvmaze.com");footer.Controls.Add(status);footer.Controls.Add(tv);outer.Controls.Add(footer);
// A new folder is saved at once and clears the preview, so destinations from another folder cannot
// be applied.
browse.Click+=(s,e)=>{using(var d=new FolderBrowserDialog()){if(Directory.Exists(folder.Text)) d.SelectedPath=folder.Text;if(d.ShowDialog()==DialogResult.OK){folder.Text=d.SelectedPath;SaveSettings();InvalidatePreview();}}};
// Double-clicking column 0 only toggles the checkbox; other cells play the file. Auto clears the
// combo selection, which sets chosen to null through the handler below.
find.Click+=async(s,e)=>await Work(FindShows);scan.Click+=async(s,e)=>await Work(Scan);apply.Click+=async(s,e)=>await Apply();undo.Click+=async(s,e)=>await Undo();openFolder.Click+=(s,e)=>OpenSelectedFolder();grid.CellDoubleClick+=(s,e)=>{if(e.RowIndex>=0&&e.ColumnIndex!=0)PlaySelected();};autoShow.Click+=(s,e)=>{shows.SelectedIndex=-1;Log("Automatic matching enabled for mixed-show folders. Scan to refresh.");};
// Any change to the show, year mode, recursion or subtitle option clears the preview, so a rescan
// is needed before Apply.
shows.SelectedIndexChanged+=(s,e)=>{chosen=shows.SelectedItem==null?null:matches[shows.SelectedItem.ToString()];InvalidatePreview();};yearMode.SelectedIndexChanged+=(s,e)=>InvalidatePreview();recursive.CheckedChanged+=(s,e)=>InvalidatePreview();subs.CheckedChanged+=(s,e)=>InvalidatePreview();
// Closing is refused while a background operation runs; otherwise the folder is saved.
LoadSettings();FormClosing+=(s,e)=>{if(busy){e.Cancel=true;AppDialog.Show("Please wait for the current operation to finish.");}else SaveSettings();};
}
FlowLayoutPanel Row(){return new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,Margin=new Padding(0)};}
/// <summary>
/// Runs the action on the UI thread. Invoke waits for it, so values a worker assigns inside the
/// lambda are set once UI returns. Calls after the form is disposed are dropped.
/// </summary>
void UI(Action a){if(IsDisposed)return;if(InvokeRequired)Invoke(a);else a();}
void Log(string t){UI(()=>log.AppendText(t+Environment.NewLine));}
/// <summary>
/// Clears plans and grid together, keeping their indexes matched.
/// </summary>
void InvalidatePreview(){plans.Clear();grid.Rows.Clear();progress.Value=0;UpdateSummary();}
/// <summary>
/// For example, 10 plans with 7 Renamed, 1 Failed and 2 still selected show "10 files | 7 renamed |
/// 1 need attention | 2 ready".
/// </summary>
void UpdateSummary(){status.Text=plans.Count==0?"Choose a folder, find a show, then scan":plans.Count+" files  |  "+plans.Count(x=>x.Outcome=="Renamed")+" renamed  |  "+plans.Count(x=>x.Outcome=="Failed"||x.Outcome=="Undo review"||x.Outcome=="Renamed / needs review")+" need attention  |  "+plans.Count(x=>x.Selected)+" ready";}
/// <summary>
/// The row index is the plan's index in plans; missing rows are appended until it exists. The
/// checkbox is read-only when the plan is not Selected, so a user can untick a ready row but never
/// tick one the scan rejected.
/// </summary>
void PaintRow(Plan p){var i=plans.IndexOf(p);if(i<0)return;while(grid.Rows.Count<=i)grid.Rows.Add();var r=grid.Rows[i];r.Tag=p;r.Cells[0].Value=p.Selected;r.Cells[0].ReadOnly=!p.Selected;r.Cells[1].Value=Path.GetFileName(p.Source);r.Cells[2].Value=string.IsNullOrEmpty(p.Destination)?string.Empty:Path.GetFileName(p.Destination);r.Cells[3].Value=(string.IsNullOrEmpty(p.Outcome)?string.Empty:p.Outcome+" | ")+p.Status;
// Green with a check mark means renamed, red means a failure outcome, blue means restored. Amber
// marks an unselected plan with no other outcome.
Color rowBack=Color.White,rowFore=Color.FromArgb(47,63,85);if(p.Outcome=="Renamed"){rowBack=Color.FromArgb(233,249,240);rowFore=Color.FromArgb(25,116,65);r.Cells[3].Value="✓ "+r.Cells[3].Value;}else if(p.Outcome=="Failed"||p.Outcome=="Undo review"||p.Outcome=="Renamed / needs review"){rowBack=Color.FromArgb(255,238,238);rowFore=Color.FromArgb(166,43,43);}else if(p.Outcome=="Restored"){rowBack=Color.FromArgb(235,243,255);rowFore=Color.FromArgb(36,91,170);}else if(!p.Selected){rowBack=Color.FromArgb(255,249,230);rowFore=Color.FromArgb(126,95,22);}
r.DefaultCellStyle.BackColor=rowBack;r.DefaultCellStyle.ForeColor=rowFore;r.Cells[1].ToolTipText=p.Source;r.Cells[2].ToolTipText=p.Destination??string.Empty;r.Cells[3].ToolTipText=Convert.ToString(r.Cells[3].Value);UpdateSummary();}
/// <summary>
/// Updates the plan and its row together on the UI thread.
/// </summary>
void Result(Plan p,string outcome,string message,string current){UI(()=>{p.Result(outcome,message,current);PaintRow(p);});}
Plan SelectedRow(){return grid.CurrentRow==null?null:grid.CurrentRow.Tag as Plan;}
/// <summary>
/// Opens Explorer with the file selected if it still exists. Otherwise it opens the folder itself
/// or its parent. With no row selected it opens the chosen folder. Any failure is shown as a
/// dialog.
/// </summary>
void OpenSelectedFolder(){try{var p=SelectedRow();var path=p==null?folder.Text:p.PlayPath;if(File.Exists(path))Process.Start(new ProcessStartInfo("explorer.exe","/select,"+Core.Quote(path)){UseShellExecute=true});else{var d=Directory.Exists(path)?path:Path.GetDirectoryName(path);if(!Directory.Exists(d))throw new Exception("This folder is no longer available.");Process.Start(new ProcessStartInfo(d){UseShellExecute=true});}}catch(Exception e){AppDialog.Show(this,e.Message,"Open folder");}}
/// <summary>
/// Prefers VLC from either Program Files location and falls back to the file's shell association.
/// </summary>
void PlaySelected(){try{var p=SelectedRow();if(p==null)return;var path=p.PlayPath;if(!File.Exists(path))throw new Exception("This file is no longer at the displayed location. Scan again to refresh.");var vlcCandidates=new[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),@"VideoLAN\VLC\vlc.exe"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),@"VideoLAN\VLC\vlc.exe")};var vlc=vlcCandidates.FirstOrDefault(File.Exists);if(vlc!=null)Process.Start(new ProcessStartInfo(vlc,Core.Quote(path)){UseShellExecute=true});else Process.Start(new ProcessStartInfo(path){UseShellExecute=true});}catch(Exception e){AppDialog.Show(this,e.Message,"Play episode");}}
/// <summary>
/// Only MKV changes are shown; subtitle changes stay out of the grid. If no plan matches both
/// paths, for example after a rescan or in a new session, a row is added for the change. A failed
/// restore points at the output if it still exists, else at the original path.
/// </summary>
void UndoResult(Change c,bool restored,string message){if(!Path.GetExtension(c.Source).Equals(".mkv",StringComparison.OrdinalIgnoreCase))return;UI(()=>{var p=plans.FirstOrDefault(x=>string.Equals(x.Source,c.Source,StringComparison.OrdinalIgnoreCase)&&string.Equals(x.Destination,c.Destination,StringComparison.OrdinalIgnoreCase));if(p==null){p=new Plan{Source=c.Source,Destination=c.Destination};plans.Add(p);}p.Result(restored?"Restored":"Undo review",message,restored?c.Source:(File.Exists(c.Destination)?c.Destination:c.Source));PaintRow(p);});}
/// <summary>
/// Any read or parse failure, including a missing folder key, is ignored and leaves the folder box
/// unchanged.
/// </summary>
void LoadSettings(){try{if(File.Exists(settings)){var s=Core.Json().Deserialize<Dictionary<string,object>>(File.ReadAllText(settings));folder.Text=Convert.ToString(s["folder"]);}}catch{}}
void SaveSettings(){try{Directory.CreateDirectory(Path.GetDirectoryName(settings));File.WriteAllText(settings,Core.Json().Serialize(new{folder=folder.Text}));}catch{}}
/// <summary>
/// Runs the action on the thread pool with the controls disabled. An exception ends the operation
/// with a log line and a dialog; ApplyBatch relies on this to report a stopped batch.
/// </summary>
async Task Work(Action a){busy=true;SetBusy(true);try{await Task.Run(a);}catch(Exception e){Log("ERROR: "+e.Message);AppDialog.Show(this,e.Message,"Nexus Rename");}finally{busy=false;SetBusy(false);}}
void SetBusy(bool value){foreach(var c in new Control[]{browse,scan,find,apply,undo,openFolder,autoShow,shows,search,recursive,clear,subs,yearMode,grid})c.Enabled=!value;if(value)status.Text="Working...";else UpdateSummary();UseWaitCursor=value;}
/// <summary>
/// Each call forces TLS 1.2 and makes up to four attempts with a 20-second timeout. Only HTTP 429
/// on the first three attempts is retried, after waiting 1200, 2400 and 3600 ms; other errors, or a
/// 429 on the fourth attempt, are rethrown. Callers cast JSON arrays to object[] and objects to
/// Dictionary&lt;string,object&gt;.
/// </summary>
object Get(string url){ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;for(int i=0;i<4;i++){try{var r=(HttpWebRequest)WebRequest.Create(api+url);r.Timeout=20000;r.UserAgent="NexusRename/0.2.3";using(var resp=r.GetResponse())using(var sr=new StreamReader(resp.GetResponseStream()))return Core.Json().DeserializeObject(sr.ReadToEnd());}catch(WebException e){if(e.Response is HttpWebResponse&&((HttpWebResponse)e.Response).StatusCode==(HttpStatusCode)429&&i<3){System.Threading.Thread.Sleep(1200*(i+1));continue;}throw;}}throw new Exception("Lookup failed.");}
/// <summary>
/// Labels have the form "Name (premiered) [id]", so the id tells apart shows that share a name.
/// Selecting index 0 fires SelectedIndexChanged, which sets chosen and clears the preview.
/// </summary>
void FindShows(){string q=string.Empty;UI(()=>q=search.Text.Trim());if(q.Length==0)throw new Exception("Enter a TV show name, then select its match.");var data=(object[])Get("/search/shows?q="+Uri.EscapeDataString(q));UI(()=>{matches.Clear();shows.Items.Clear();foreach(object o in data){var s=(Dictionary<string,object>)((Dictionary<string,object>)o)["show"];string label=Convert.ToString(s["name"])+" ("+Convert.ToString(s["premiered"])+") ["+s["id"]+"]";matches[label]=s;shows.Items.Add(label);}if(shows.Items.Count>0)shows.SelectedIndex=0;});Log(data.Length+" show matches. Choose the correct series, then Scan folder.");}
/// <summary>
/// Accepts only a single result whose slugged name equals the slugged query. Zero matches or
/// several equal names both throw, so the file goes to review.
/// </summary>
Dictionary<string,object> AutoShow(string query){var data=(object[])Get("/search/shows?q="+Uri.EscapeDataString(query));var exact=data.Select(x=>(Dictionary<string,object>)((Dictionary<string,object>)x)["show"]).Where(x=>Core.Slug(Convert.ToString(x["name"]))==Core.Slug(query)).ToArray();if(exact.Length!=1)throw new Exception("Ambiguous show: search and choose a series above.");return exact[0];}
/// <summary>
/// Form state is copied on the UI thread first, and the worker uses only those copies. Each show is
/// looked up once per query and its episode list fetched once per id, including specials. Size and
/// write time are stored so Apply can detect files changed after the scan. Any failure leaves that
/// file unselected with a REVIEW status instead of stopping the scan. For example, an airdate of
/// "2011-04-17" gives the year "2011"; a value shorter than four characters gives an empty year.
/// Multi-episode files join their titles with " and ". Finally, all plans that share a destination,
/// ignoring case, are unselected.
/// </summary>
void Scan(){string root=string.Empty;var recurse=false;int ym=0;Dictionary<string,object> selected=null;UI(()=>{root=folder.Text;recurse=recursive.Checked;ym=yearMode.SelectedIndex;selected=chosen;grid.Rows.Clear();plans.Clear();});if(!Directory.Exists(root))throw new Exception("Choose a folder first.");Core.Tool("mkvmerge");var cache=new Dictionary<int,Dictionary<string,object>[]>();var autoCache=new Dictionary<string,Dictionary<string,object>>();var files=Core.Files(root,recurse,Log).OrderBy(x=>x).ToList();Log("Scanning "+files.Count+" MKV files. Resolution comes from each video track.");foreach(var file in files){var info=new FileInfo(file);var p=new Plan{Source=file,Length=info.Length,Modified=info.LastWriteTimeUtc.Ticks,Status="Review",Selected=false};try{var ep=Core.Parse(file);if(ep==null)throw new Exception("No supported episode number. Expected S01E02 or 1x02.");Dictionary<string,object> show=selected;if(show==null){if(string.IsNullOrWhiteSpace(ep.Query))throw new Exception("Show name missing: choose a series above.");if(!autoCache.TryGetValue(ep.Query,out show)){show=AutoShow(ep.Query);autoCache[ep.Query]=show;}}int id=Convert.ToInt32(show["id"]);Dictionary<string,object>[] eps;if(!cache.TryGetValue(id,out eps)){eps=((object[])Get("/shows/"+id+"/episodes?specials=1")).Select(x=>(Dictionary<string,object>)x).ToArray();cache[id]=eps;}var candidates=new List<Dictionary<string,object>>();foreach(int n in ep.Episodes){var found=eps.Where(x=>x["number"]!=null&&Convert.ToInt32(x["season"])==ep.Season&&Convert.ToInt32(x["number"])==n).ToArray();if(found.Length!=1)throw new Exception("Episode not found or special needs review.");candidates.Add(found[0]);}if(candidates.Any(x=>string.IsNullOrWhiteSpace(Convert.ToString(x["name"]))))throw new Exception("Missing episode title: review this file.");string title=string.Join(" and ",candidates.Select(x=>Convert.ToString(x["name"])).ToArray());string aired=Convert.ToString(ym==0?candidates[0]["airdate"]:show["premiered"]);string year=aired.Length>=4?aired.Substring(0,4):string.Empty;string res=Core.Resolution(file);p.Destination=Path.Combine(info.DirectoryName,Core.Target(Convert.ToString(show["name"]),ep,title,year,res));Core.CheckFilePath(p.Destination);p.Status="Ready: "+string.Join(" / ",candidates.Select(x=>Convert.ToString(x["name"])).ToArray());p.Selected=true;if(!string.Equals(p.Source,p.Destination,StringComparison.OrdinalIgnoreCase)&&File.Exists(p.Destination))throw new Exception("Target filename already exists.");}catch(Exception e){p.Selected=false;p.Status="REVIEW: "+e.Message;}plans.Add(p);UI(()=>PaintRow(p));}foreach(var g in plans.Where(x=>x.Destination!=null).GroupBy(x=>x.Destination,StringComparer.OrdinalIgnoreCase).Where(x=>x.Count()>1))foreach(var p in g){p.Selected=false;p.Status="REVIEW: Duplicate destination.";UI(()=>PaintRow(p));}lastRoot=root;Log("Preview ready. Check the show matches and naming before Rename. Selecting a show above applies it to the whole scan.");
}
/// <summary>
/// EndEdit commits a checkbox still being edited. A plan counts only if its row is ticked and it is
/// still Selected, relying on row i matching plans[i].
/// </summary>
List<Plan> SelectedPlans(){grid.EndEdit();var selected=new List<Plan>();for(int i=0;i<plans.Count;i++)if(Convert.ToBoolean(grid.Rows[i].Cells[0].Value)){if(!plans[i].Selected)continue;selected.Add(plans[i]);}return selected;}
/// <summary>
/// Identical source and destination add no move; a change of letter case alone is a move. A
/// destination already claimed in this batch, or already on disk, aborts planning.
/// </summary>
void AddMove(List<Change> moves,string src,string dest){if(string.Equals(src,dest,StringComparison.Ordinal))return;if(moves.Any(x=>string.Equals(x.Destination,dest,StringComparison.OrdinalIgnoreCase)))throw new Exception("Two files target the same filename: "+dest);if(File.Exists(dest)&&!string.Equals(src,dest,StringComparison.OrdinalIgnoreCase))throw new Exception("Target exists: "+dest);moves.Add(new Change{Source=src,Destination=dest});}
/// <summary>
/// Options and the scan root are read here, on the UI thread, before the work moves to a worker.
/// The user must confirm first.
/// </summary>
async Task Apply(){List<Plan> selection;try{selection=SelectedPlans();}catch(Exception e){AppDialog.Show(e.Message);return;}if(selection.Count==0){AppDialog.Show("Scan a folder and tick at least one ready row.");return;}var titles=clear.Checked;var subtitles=subs.Checked;var root=lastRoot;var confirm="Rename "+selection.Count+" videos?"+(titles?"\n\nTitle removal keeps complete originals in .nexusrename-backups and a journal in .nexusrename-history. Allow free disk space equal to the selected videos. Keep this folder for Undo.":string.Empty)+"\n\nClose these files in VLC first. No existing target will be overwritten.";if(AppDialog.Show(this,confirm,"Apply preview",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;await Work(()=>ApplyBatch(selection,titles,subtitles,root));}
/// <summary>
/// Planning phase: nothing is moved until every selected plan has produced its changes. A source
/// whose size or write time differs from the scan aborts the batch. With title clearing on, a video
/// gets a change even under an unchanged name, because its contents are rewritten. Subtitle files
/// named after the old base, or starting with it plus a dot, keep their suffix. For example,
/// "show.s01e02.en.SRT" becomes newBase + ".en.srt"; the extension is lowercased.
/// </summary>
void ApplyBatch(List<Plan> selection,bool titles,bool subtitles,string root){if(titles){Core.Tool("mkvmerge");Core.Tool("mkvpropedit");Core.Tool("mkvextract");}var moves=new List<Change>();var owner=new Dictionary<Change,Plan>();foreach(var p in selection){int start=moves.Count;try{Core.CheckFilePath(p.Destination);var current=new FileInfo(p.Source);if(!current.Exists||current.Length!=p.Length||current.LastWriteTimeUtc.Ticks!=p.Modified)throw new Exception("File changed since scan: "+p.Source);if(titles||!string.Equals(p.Source,p.Destination,StringComparison.Ordinal))AddMoveVideo(moves,p,titles);if(subtitles){string oldBase=Path.GetFileNameWithoutExtension(p.Source);string newBase=Path.GetFileNameWithoutExtension(p.Destination);foreach(string n in Directory.GetFiles(Path.GetDirectoryName(p.Source))){string x=Path.GetExtension(n).ToLowerInvariant();if(!new[]{".srt",".ass",".ssa",".sub",".idx",".vtt"}.Contains(x))continue;string b=Path.GetFileNameWithoutExtension(n);if(string.Equals(b,oldBase,StringComparison.OrdinalIgnoreCase)||b.StartsWith(oldBase+".",StringComparison.OrdinalIgnoreCase))AddMove(moves,n,Path.Combine(Path.GetDirectoryName(n),newBase+b.Substring(oldBase.Length)+x));}}
// owner lets each change report back to its plan. A planning error marks that plan Failed and
// rethrows, stopping the batch with no file moved.
for(int i=start;i<moves.Count;i++)owner[moves[i]]=p;}catch(Exception e){Result(p,"Failed",e.Message,p.Source);throw;}}
// Every backup path is checked before any file moves, so a path Core.CheckFilePath rejects stops
// the batch with nothing changed.
if(titles)foreach(var p in selection){try{Core.CheckFilePath(Path.Combine(Path.GetDirectoryName(p.Source),".nexusrename-backups","yyyyMMdd-HHmmss-xxxxxx",Core.BackupFileName(p.Source)));}catch(Exception e){Result(p,"Failed",e.Message,p.Source);throw;}}
// When every name already matches and no titles are cleared, nothing is journaled.
if(moves.Count==0){foreach(var p in selection)Result(p,"Unchanged","Already has the requested name",p.Source);Log("These files already have the requested names.");return;}
// The history folder name is a UTC timestamp plus six hex characters. Undo orders journal paths by
// this name. The empty journal is saved before any move so an interrupted batch is still found.
var history=Path.Combine(root,".nexusrename-history",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,6));Directory.CreateDirectory(history);var jp=Path.Combine(history,"journal.json");var j=new Journal{Root=root};Core.Save(jp,j);int finished=0;
UI(()=>{progress.Maximum=moves.Count;progress.Value=0;});
// Title clearing applies only to MKV changes. The backup sits in a folder named after this batch's
// history folder, beside the source; if that path exists, BackupFileName is called again until it
// is free. The stage file is in the source's folder. Each change is journaled before its file is
// touched.
foreach(var c in moves){var p=owner[c];bool video=Path.GetExtension(c.Source).Equals(".mkv",StringComparison.OrdinalIgnoreCase);bool clean=titles&&Path.GetExtension(c.Source).Equals(".mkv",StringComparison.OrdinalIgnoreCase);if(clean){c.Backup=Path.Combine(Path.GetDirectoryName(c.Source),".nexusrename-backups",Path.GetFileName(history),Core.BackupFileName(c.Source));Core.CheckFilePath(c.Backup);while(File.Exists(c.Backup))c.Backup=Path.Combine(Path.GetDirectoryName(c.Backup),Core.BackupFileName(c.Source));Directory.CreateDirectory(Path.GetDirectoryName(c.Backup));c.Stage=Path.Combine(Path.GetDirectoryName(c.Source),".nexus-"+Guid.NewGuid().ToString("N")+".mkv");}j.Changes.Add(c);Core.Save(jp,j);
try{
// The original is never edited: a copy is stripped of titles and checked with mkvmerge -J to have
// no container title. Its hash is saved before the moves. The original then moves to the backup,
// and only after that does the stage take the destination name. If the last move fails, the
// original is still safe in the backup.
if(clean){Log("Clearing titles: "+Path.GetFileName(c.Source));File.Copy(c.Source,c.Stage,false);Core.ClearTitles(c.Stage);var dict=(Dictionary<string,object>)Core.Json().DeserializeObject(Core.Run("mkvmerge","-J",c.Stage));var container=(Dictionary<string,object>)((Dictionary<string,object>)dict["container"])["properties"];if(container.ContainsKey("title")&&!string.IsNullOrEmpty(Convert.ToString(container["title"])))throw new Exception("Internal title verification failed.");c.Hash=Core.Hash(c.Stage);Core.Save(jp,j);File.Move(c.Source,c.Backup);File.Move(c.Stage,c.Destination);}
else{c.Hash=Core.Hash(c.Source);Core.Save(jp,j);File.Move(c.Source,c.Destination);}
// Saved again once the moves succeed.
Core.Save(jp,j);
Log("Renamed: "+Path.GetFileName(c.Destination));
// Only video changes update the row, without the 7-character "Ready: " prefix. finished counts
// every change, subtitles included, to match the progress maximum.
if(video)Result(p,"Renamed",p.Status.StartsWith("Ready: ")?p.Status.Substring(7):p.Status,c.Destination);finished++;
UI(()=>{progress.Value=finished;status.Text="Processed "+finished+" of "+moves.Count+" files";});
}catch(Exception e){bool danger=video&&File.Exists(c.Destination)&&((!string.Equals(c.Source,c.Destination,StringComparison.OrdinalIgnoreCase)&&!File.Exists(c.Source))||(!string.IsNullOrEmpty(c.Backup)&&File.Exists(c.Backup)));Result(p,danger||p.Outcome=="Renamed"?"Renamed / needs review":"Failed",e.Message,danger?c.Destination:p.PlayPath);foreach(var q in selection.Where(x=>x.Selected).ToList())Result(q,"Not processed","Batch stopped; use Undo before retrying",q.Source);Log("Stopped. Use Undo latest batch to recover completed files. Journal: "+jp);throw;}}
// Plans still flagged Selected after all moves are reported Unchanged.
foreach(var p in selection.Where(x=>x.Selected).ToList())Result(p,"Unchanged","Already has the requested name",p.Source);Log("Batch complete. Results remain in the list. Original metadata copies retained for Undo.");}
/// <summary>
/// A same-name video, ignoring case, still gets a change when titles are cleared. Here the
/// duplicate check compares destinations exactly, with ordinal equality, not ignoring case.
/// </summary>
void AddMoveVideo(List<Change> moves,Plan p,bool titles){if(string.Equals(p.Source,p.Destination,StringComparison.OrdinalIgnoreCase)&&titles){if(moves.Any(x=>x.Destination==p.Destination))throw new Exception("Duplicate destination.");moves.Add(new Change{Source=p.Source,Destination=p.Destination});}else AddMove(moves,p.Source,p.Destination);}
/// <summary>
/// History is looked up under the current folder box, not lastRoot. Journals are read newest path
/// first, and the first one with any change not undone is chosen. One unreadable journal cancels
/// the whole Undo.
/// </summary>
async Task Undo(){var root=folder.Text;if(!Directory.Exists(root)){AppDialog.Show("Choose the original scan folder first.");return;}var historyRoot=Path.Combine(root,".nexusrename-history");if(!Directory.Exists(historyRoot)){AppDialog.Show("No history in this folder.");return;}string jp=null;Journal j=null;try{foreach(var path in Directory.GetFiles(historyRoot,"journal.json",SearchOption.AllDirectories).OrderByDescending(x=>x)){var current=Core.Json().Deserialize<Journal>(File.ReadAllText(path));if(current.Changes.Any(x=>!x.Undone)){jp=path;j=current;break;}}}catch(Exception e){AppDialog.Show("History could not be read: "+e.Message);return;}if(jp==null){AppDialog.Show("Nothing left to undo.");return;}if(AppDialog.Show(this,"Undo the latest batch in this folder? Modified output files will be left alone for review.","Undo",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;await Work(()=>UndoBatch(jp,j));}
/// <summary>
/// Changes are undone newest first, so later moves are reversed before earlier ones. With a backup,
/// the output must still match its recorded hash. It is moved aside, and moved back if restoring
/// the backup fails; once the backup is in place, the aside copy is deleted. A missing recorded
/// hash counts as a changed output.
/// </summary>
void UndoBatch(string jp,Journal j){foreach(var c in j.Changes.AsEnumerable().Reverse().Where(x=>!x.Undone)){try{bool hasBackup=!string.IsNullOrEmpty(c.Backup)&&File.Exists(c.Backup);bool hasOutput=File.Exists(c.Destination);bool samePath=string.Equals(c.Source,c.Destination,StringComparison.OrdinalIgnoreCase);if(hasBackup){if(File.Exists(c.Source)&&!samePath)throw new Exception("Original name occupied.");if(hasOutput){if(string.IsNullOrEmpty(c.Hash)||Core.Hash(c.Destination)!=c.Hash)throw new Exception("Output changed; left untouched.");string temp=Path.Combine(Path.GetDirectoryName(c.Destination),".nexus-undo-"+Guid.NewGuid().ToString("N")+".mkv");File.Move(c.Destination,temp);try{File.Move(c.Backup,c.Source);}catch{File.Move(temp,c.Destination);throw;}File.Delete(temp);}else{if(File.Exists(c.Source))throw new Exception("Original name occupied.");File.Move(c.Backup,c.Source);}}
else if(!string.IsNullOrEmpty(c.Backup)){if(!File.Exists(c.Source))throw new Exception("Backup or original missing; review history.");}
else if(hasOutput){if(string.IsNullOrEmpty(c.Hash)||Core.Hash(c.Destination)!=c.Hash)throw new Exception("Output changed; left untouched.");if(File.Exists(c.Source)&&!samePath)throw new Exception("Original name occupied.");File.Move(c.Destination,c.Source);}
else if(!File.Exists(c.Source))throw new Exception("Original and output missing.");
// Deletes a leftover stage file. The change is marked undone and the journal saved after each
// restore, so a later Undo skips it. A change that throws stays pending, is reported for review,
// and does not stop the remaining changes.
if(!string.IsNullOrEmpty(c.Stage)&&File.Exists(c.Stage))File.Delete(c.Stage);c.Undone=true;Core.Save(jp,j);UndoResult(c,true,"Original file restored");Log("Restored: "+Path.GetFileName(c.Source));}
catch(Exception e){UndoResult(c,false,e.Message);Log("UNDO REVIEW: "+c.Source+": "+e.Message);}}Log("Undo finished. Review any UNDO REVIEW messages above.");}
}}
