/*
 * Keeps the library, spot list, queue and spot schedules in step with files on disk. It normalizes
 * loaded settings objects and imports music or spots from picked files or folders, skipping
 * duplicate paths and honouring the demo track limit. It can also remove a folder's tracks, purge
 * entries whose files are gone, or relink missing songs to a new folder. Each action edits the
 * shared `songs`, `spots`, `queue`, `spotSchedules` and `unavailableAutoFiles` collections first.
 * Only then does it save the library and refresh the category filter, library and queue views.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using AirRadioDemo.Audio;
using AirRadioDemo.Data;
using AirRadioDemo.Forms;
using AirRadioDemo.Models;
using AirRadioDemo.Services;
using NAudio.Wave;
using NAudio.MediaFoundation;
namespace AirRadioDemo {
public sealed partial class MainForm : Form{
 /// <summary>
 /// A null argument is replaced by defaults, but a non-null object is changed in place and
 /// returned. The blank check is captured before normalizing, because normalizing turns a blank
 /// mode into the classic mode. Only a blank auto-level mode turns `SafetyLimiter` on; a valid mode
 /// leaves it unchanged.
 /// </summary>
 static MonitorSettings NormalizeMonitorSettings(MonitorSettings settings){
  MonitorSettings s=settings ?? MonitorSettings.Default();
  if(s.MainDeviceId==null)s.MainDeviceId=string.Empty;
  if(s.MonitorDeviceId==null)s.MonitorDeviceId=string.Empty;
  if(string.IsNullOrWhiteSpace(s.MainDeviceName))s.MainDeviceName="Windows Default";
  if(string.IsNullOrWhiteSpace(s.MonitorDeviceName))s.MonitorDeviceName="Windows Default";
  if(string.IsNullOrWhiteSpace(s.ProcessorPreset))s.ProcessorPreset="QUARANO CLEAN";
  s.AudioEngineMode=NormalizeAudioEngineMode(s.AudioEngineMode);
  s.MixCurve=NormalizeMixCurve(s.MixCurve);
  bool requestedLevelModeWasBlank=string.IsNullOrWhiteSpace(s.AutoLevelMode);
  s.AutoLevelMode=NormalizeAutoLevelMode(s.AutoLevelMode);
  if(requestedLevelModeWasBlank)s.SafetyLimiter=true;
  return s;
 }
 /// <summary>
 /// A timing or level setting outside its range is reset to a fixed default, not clamped. For
 /// example, a `DuckingDb` of -2 falls outside -30..-3 and becomes -14, and an `AttackMs` of 600
 /// becomes 35. Only the two voice sliders are clamped, so a `VoiceBody` of 120 becomes 100.
 /// </summary>
 static MicSettings NormalizeMicSettings(MicSettings settings){
  MicSettings s=settings ?? MicSettings.Default();
  if(s.DeviceName==null)s.DeviceName=string.Empty;
  if(s.DuckingDb>-3f || s.DuckingDb<-30f)s.DuckingDb=-14f;
  if(s.ThresholdDb>-10f || s.ThresholdDb<-70f)s.ThresholdDb=-42f;
  if(s.AttackMs<5 || s.AttackMs>500)s.AttackMs=35;
  if(s.ReleaseMs<20 || s.ReleaseMs>2000)s.ReleaseMs=180;
  s.VoiceBody=Math.Max(0,Math.Min(100,s.VoiceBody));
  s.VoiceClarity=Math.Max(0,Math.Min(100,s.VoiceClarity));
  return s;
 }
 static SafetySettings NormalizeSafetySettings(SafetySettings settings){
  SafetySettings s=settings ?? SafetySettings.Default();
  if(s.EmergencyMusicFolder==null)s.EmergencyMusicFolder=string.Empty;
  // A retention under 3 days jumps to 30, not to 3. For example, 2 becomes 30.
  if(s.BackupRetentionDays<3)s.BackupRetentionDays=30;
  return s;
 }
 /// <summary>
 /// Input is trimmed, uppercased and has spaces turned into underscores before comparing. The
 /// auto-level classic constant is also accepted as classic linear, and every other value, blank
 /// included, falls to smooth radio.
 /// </summary>
 static string NormalizeMixCurve(string value){ var s=string.IsNullOrWhiteSpace(value)? MixCurveSmoothRadio: value.Trim().ToUpperInvariant().Replace(" ","_"); return s==MixCurveClassicLinear||s==AutoLevelClassic?MixCurveClassicLinear:MixCurveSmoothRadio; }
 static string MixCurveLabel(string value){ return NormalizeMixCurve(value)==MixCurveClassicLinear?"CLASSIC LINEAR":"SMOOTH RADIO"; }
 /// <summary>
 /// Every input maps to the same engine mode and label.
 /// </summary>
 static string NormalizeAudioEngineMode(string value){ return AudioEngineWindowsSafe; }
 static string AudioEngineLabel(string value){ return "WINDOWS SAFE"; }
 /// <summary>
 /// "SOFT" is accepted as an alias for classic and "PROCESSORLITE" for processor lite. A blank or
 /// unknown value becomes classic.
 /// </summary>
 static string NormalizeAutoLevelMode(string value){ var s=string.IsNullOrWhiteSpace(value)? AutoLevelClassic: value.Trim().ToUpperInvariant().Replace(" ","_"); if(s==AutoLevelOff)return AutoLevelOff; if(s=="SOFT"||s==AutoLevelClassic)return AutoLevelClassic; if(s==AutoLevelProcessorLite||s=="PROCESSORLITE")return AutoLevelProcessorLite; if(s==AutoLevelRadio)return AutoLevelRadio; return AutoLevelClassic; }
 /// <summary>
 /// The classic mode falls through to the last return, which gives back the normalized constant
 /// itself rather than a separate display text.
 /// </summary>
 static string AutoLevelLabel(string value){ var s=NormalizeAutoLevelMode(value); if(s=="OFF")return "OFF"; if(s==AutoLevelProcessorLite)return "PROCESSOR LITE"; if(s==AutoLevelRadio)return "RADIO"; return AutoLevelClassic; }
 /// <summary>
 /// Any non-blank value other than the off constant normalizes to auto.
 /// </summary>
 static string NormalizeAutoCueMode(string mode){ var s=string.IsNullOrWhiteSpace(mode)? AutoCueModeOff: mode.Trim().ToUpperInvariant().Replace(" ","_"); return s==AutoCueModeOff?AutoCueModeOff:AutoCueModeAuto; }
 static string AutoCueModeLabel(string mode){ var s=NormalizeAutoCueMode(mode); return s=="OFF"?"OFF":"AUTO SCAN START/END"; }
 /// <summary>
 /// The separation window is the larger of the minimum and the configured value. For example, with
 /// a minimum of 60 and a setting of 45, plays from the last 60 minutes are remembered. Spots,
 /// unparsable times and plays outside [0, window) are skipped.
 /// </summary>
 void SeedAutoQueueRecentHistory(){
  if(history==null || autoQueue==null)return;
  var now=DateTime.Now; var sep=Math.Max(MinimumSongSeparationMinutes,autoDjSettings==null?MinimumSongSeparationMinutes:autoDjSettings.SongSeparationMinutes);
  foreach(var h in history){ if(h==null||IsSpotTrack(h))continue; DateTime t; if(!TryResolveHistoryTime(h.StartTime,now,out t))continue; var age=now.Subtract(t).TotalMinutes; if(age>=0 && age<sep)autoQueue.RememberPlayed(h,t); }
 }
 /// <summary>
 /// History stores only a time of day, so it is placed on today's date. A time more than 5 minutes
 /// ahead of now is taken as yesterday. For example, at 00:10 a start of 23:50 would be 23:40
 /// ahead, so it resolves to yesterday's 23:50, giving an age of 20 minutes.
 /// </summary>
 static bool TryResolveHistoryTime(string startTime,DateTime now,out DateTime playedAt){ playedAt=DateTime.MinValue; TimeSpan ts; if(!TimeSpan.TryParse(startTime,out ts))return false; playedAt=now.Date.Add(ts); if(playedAt>now.AddMinutes(5))playedAt=playedAt.AddDays(-1); return true; }
 /// <summary>
 /// Overwrites the file next to the executable, falls back to the temp folder, and swallows any
 /// failure so logging never throws.
 /// </summary>
 static void WriteRuntimeLog(string fileName,Exception ex){ try{ File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,fileName),ex.ToString()); }catch{ try{ File.WriteAllText(Path.Combine(Path.GetTempPath(),fileName),ex.ToString()); }catch{} } }
 /// <summary>
 /// If the formatted mix time is not among the box items, `SelectedIndex` stays negative and "2
 /// sec" is selected instead.
 /// </summary>
 void ApplyLoadedSettingsToUi(){ micSettings=NormalizeMicSettings(micSettings); if(audio!=null)audio.SetMicSettings(micSettings); RefreshCategoryFilter(); if(mixTimeBox!=null){ var label=FormatMixTime(mixTimeSeconds); mixTimeBox.SelectedItem=label; if(mixTimeBox.SelectedIndex<0)mixTimeBox.SelectedItem="2 sec"; } }
 void AddFolder(object sender,EventArgs e){
  using(CategorySelectionForm cat=new CategorySelectionForm()){ if(cat.ShowDialog(this)!=DialogResult.OK)return;
   bool scanImportedAudio=false;
   // A spots category goes to `ImportSpotFolder`, which ignores the scan option. Other categories
   // carry the option into `ImportFiles`.
   using(FolderImportOptionsForm options=new FolderImportOptionsForm(scanImportedAudio)){ if(options.ShowDialog(this)!=DialogResult.OK)return; if(RadioCategories.IsSpots(cat.SelectedCategory))ImportSpotFolder(options.SelectedFolder); else ImportFiles(options.SelectedFolder,cat.SelectedCategory,options.ScanStartEndAfterImport); } } }
 void AddSongs(object sender,EventArgs e){
  using(CategorySelectionForm cat=new CategorySelectionForm()){ if(cat.ShowDialog(this)!=DialogResult.OK)return; using(OpenFileDialog dlg=new OpenFileDialog(){Multiselect=true,Filter="Audio|*.mp3;*.wav;*.flac;*.aac;*.m4a;*.ogg;*.wma"}){ if(dlg.ShowDialog(this)!=DialogResult.OK)return; int added=0; List<Song> imported=new List<Song>(); bool limited=false;
    foreach(string f in dlg.FileNames){
     // Spot files are added before the demo check, so the music limit never blocks them.
     if(RadioCategories.IsSpots(cat.SelectedCategory)){ if(AddSingleSpot(f))added++; continue; }
     // Once the limit is hit the loop stops, so any later spot files in the same selection are not
     // added either.
     if(IsDemoSongLimitReached()){ limited=true; break; }
     Song song=AddSingleFile(f,cat.SelectedCategory); if(song!=null){added++;imported.Add(song);}
    }
    // Songs not headed for an auto cue scan are marked as full-length first, so they carry cleared
    // cue points into the queue rebuild.
    bool scanAfterImport=ShouldScanAfterImport(true); if(!scanAfterImport)MarkSongsImportedAsFullLength(imported);
    // The library is saved before the queue rebuild and again after it. The second save keeps
    // whatever the priority marking and the rebuild changed.
    SaveLibrary(); RefreshCategoryFilter(); RefreshLibrary(); MarkNewEntriesForAutoPriority(imported); bool addedToQueue=RebuildAutomaticQueueForSchedule(); SaveLibrary(); if(addedToQueue)RefreshQueue(); if(scanAfterImport)StartAutoCueScan(imported,"new songs"); Say("Added "+added+" files | Auto cue: "+AutoCueModeLabel(autoDjSettings==null?null:autoDjSettings.AutoCueMode)); if(limited)Say("DEMO LIMIT: maximum "+ProductBrand.DemoSongLimit+" music tracks"); } } }
 void ImportFiles(string folder,string category,bool scanStartEndAfterImport){
  // The next id is one above the highest existing id, not the count. For example, ids 1, 4 and 7
  // give 8.
  int nextId=songs.Count==0?1:songs.Max(s=>s.Id)+1;
  // Outside demo builds the allowance is unlimited. In demo builds it is the limit minus current
  // music tracks, floored at 0.
  int demoRemaining=ProductBrand.IsDemo ? Math.Max(0,ProductBrand.DemoSongLimit-DemoSongCount()) : int.MaxValue;
  ImportResult result=importer.ImportFolder(folder,songs,nextId,demoRemaining);
  // The importer's songs receive the chosen category only here, after import.
  foreach(Song s in result.ImportedSongs){s.Category=category;songs.Add(s);}
  // Only non-spot tracks get cue marking, priority marking and scanning.
  List<Song> importedTracks=result.ImportedSongs.Where(song=>!RadioCategories.IsSpots(song.Category)).ToList();
  bool scanAfterImport=ShouldScanAfterImport(scanStartEndAfterImport); if(!scanAfterImport)MarkSongsImportedAsFullLength(importedTracks);
  // The status line reports "OFF - full songs" when no scan runs. The demo warning appears when
  // the library has reached the limit after import.
  SaveLibrary(); RefreshCategoryFilter(); RefreshLibrary(); MarkNewEntriesForAutoPriority(importedTracks); bool addedToQueue=RebuildAutomaticQueueForSchedule(); SaveLibrary(); if(addedToQueue)RefreshQueue(); if(scanAfterImport)StartAutoCueScan(importedTracks,"new folder"); Say("Added "+result.ImportedSongs.Count+" tracks to "+category+" | Auto cue: "+(scanAfterImport?AutoCueModeLabel(autoDjSettings==null?null:autoDjSettings.AutoCueMode):"OFF - full songs")); if(ProductBrand.IsDemo && DemoSongCount()>=ProductBrand.DemoSongLimit)Say("DEMO LIMIT: maximum "+ProductBrand.DemoSongLimit+" music tracks"); }
 /// <summary>
 /// Normalizes the auto-DJ settings as a side effect, ignores its argument and always returns
 /// false.
 /// </summary>
 bool ShouldScanAfterImport(bool scanStartEndAfterImport){ autoDjSettings=NormalizeAutoDjSettings(autoDjSettings); return false; }
 /// <summary>
 /// Cue start and end both at 0 mark a full-length song. Setting `AutoCueScanned` keeps the song
 /// out of later auto cue scans, and the cleared level data is flagged as not scanned.
 /// `ApplyCueToExistingQueue` copies the change to queued entries.
 /// </summary>
 void MarkSongsImportedAsFullLength(IEnumerable<Song> tracks){ if(tracks==null)return; foreach(Song s in tracks){ if(s==null || RadioCategories.IsSpots(s.Category))continue; s.CueStartMilliseconds=0; s.CueEndMilliseconds=0; s.AutoCueScanned=true; s.AutoCueStatus="AUTO CUE OFF - FULL SONG"; s.AudioLevelScanned=false; s.AudioLevelRms=0; s.AudioPeakLevel=0; ApplyCueToExistingQueue(s); } }
 /// <summary>
 /// Only saves; no view is refreshed here.
 /// </summary>
 void ImportSpotFolder(string folder){ int added=0; foreach(string f in MusicImportService.EnumerateAudioFiles(folder)) if(AddSingleSpot(f))added++; SaveLibrary(); Say("Added "+added+" spots"); }
 /// <summary>
 /// Returns null when the demo limit is reached or the normalized path already exists (ignoring
 /// case). Callers count only non-null results.
 /// </summary>
 Song AddSingleFile(string file,string category){ if(IsDemoSongLimitReached())return null; string normalized=MusicImportService.NormalizePath(file); if(songs.Any(s=>string.Equals(MusicImportService.NormalizePath(s.FileName),normalized,StringComparison.OrdinalIgnoreCase)))return null; Song s=MusicImportService.CreateSongFromFile(file,songs.Count==0?1:songs.Max(x=>x.Id)+1); s.Category=category; songs.Add(s); return s; }
 int DemoSongCount(){ return songs==null?0:songs.Count(song=>song!=null && !RadioCategories.IsSpots(song.Category)); }
 bool IsDemoSongLimitReached(){ return ProductBrand.IsDemo && DemoSongCount()>=ProductBrand.DemoSongLimit; }
 /// <summary>
 /// A path already in the spot list, compared normalized and ignoring case, returns false. A new
 /// spot gets the next id above the highest, client "SPOT", duration "00:00" and is active.
 /// </summary>
 bool AddSingleSpot(string file){ string normalized=MusicImportService.NormalizePath(file); if(spots.Any(s=>string.Equals(MusicImportService.NormalizePath(s.FileName),normalized,StringComparison.OrdinalIgnoreCase)))return false; spots.Add(new SpotItem{Id=spots.Count==0?1:spots.Max(s=>s.Id)+1,Client="SPOT",Title=Path.GetFileNameWithoutExtension(file),FileName=file,Duration="00:00",Active=true}); return true; }
 /// <summary>
 /// Rows are returned in grid order, not click order, and rows whose `Tag` is not a `Song` are
 /// skipped.
 /// </summary>
 IEnumerable<Song> SelectedSongs(){ return libraryGrid.SelectedRows.Cast<DataGridViewRow>().OrderBy(r=>r.Index).Select(r=>r.Tag).OfType<Song>(); }
 /// <summary>
 /// Any choice other than the two literal strings does nothing.
 /// </summary>
 void RemoveSongs(object sender,EventArgs e){ using(RemoveChoiceForm choice=new RemoveChoiceForm()){ if(choice.ShowDialog(this)!=DialogResult.OK)return; if(choice.Choice=="Track")RemoveSelectedTracks(); if(choice.Choice=="Folder")RemoveSelectedCategory(); } }
 void RemoveFolder(object sender,EventArgs e){
  using(FolderBrowserDialog fb=new FolderBrowserDialog(){Description="Select folder to remove from library"}){
   if(fb.ShowDialog(this)!=DialogResult.OK)return;
   // The folder is normalized so `IsFileInsideFolder` compares against one consistent form.
   string folder=NormalizeFolderPath(fb.SelectedPath);
   List<Song> matched=songs.Where(song=>IsFileInsideFolder(song.FileName,folder)).ToList();
   if(matched.Count==0){Say("REMOVE FOLDER: no library tracks found in the selected folder");return;}
   if(MessageBox.Show(this,"Remove "+matched.Count+" tracks from the QUARANO library?\n\nThe audio files on disk will NOT be deleted.","REMOVE FOLDER",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
   // The form is disabled during removal, and the finally block re-enables it even if a step
   // throws.
   UseWaitCursor=true;Enabled=false;
   try{
    HashSet<Song> matchedSet=new HashSet<Song>(matched);
    List<string> removedFiles=matched.Select(song=>song.FileName).ToList();
    // Audio references and queue entries for the matched files are dropped before the songs leave
    // `songs`.
    ReleaseAudioReferencesForFiles(removedFiles);
    int queueRemoved=RemoveQueueTracksForFiles(removedFiles);
    // The hash set makes each `RemoveAll` membership test constant-time instead of a list scan.
    int removed=songs.RemoveAll(song=>matchedSet.Contains(song));
    // The queue is renumbered after removals, then refilled to replace removed entries.
    RenumberQueue();SaveLibrary();RefreshCategoryFilter();RefillQueue();RefreshQueue();Say("Removed "+removed+" tracks from library and "+queueRemoved+" from queue. Files were not deleted.");
   }finally{Enabled=true;UseWaitCursor=false;}
  }
 }
 void CleanMissingSongs(object sender,EventArgs e){
  // Both results are materialized first, because the lazy iterators walk `songs` and `spots`,
  // which `RemoveAll` changes below.
  List<Song> missingSongs=MissingMusicSongs().ToList();
  List<SpotItem> missingSpots=MissingSpots().ToList();
  if(missingSongs.Count==0 && missingSpots.Count==0){Say("No missing music or spot files found");return;}
  DialogResult answer=MessageBox.Show(this,"Remove missing items from the database?\n\nSongs: "+missingSongs.Count+"\nSpots: "+missingSpots.Count+"\n\nFiles on disk will not be deleted.\nSpot schedules for missing spots will also be removed.","CLEAN MISSING",MessageBoxButtons.YesNo,MessageBoxIcon.Question);
  if(answer!=DialogResult.Yes)return;
  HashSet<string> cleanedFiles=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach(Song song in missingSongs)cleanedFiles.Add(MusicImportService.NormalizePath(song.FileName));
  foreach(SpotItem spot in missingSpots)cleanedFiles.Add(MusicImportService.NormalizePath(spot.FileName));
  // Cleaned paths are cleared from `unavailableAutoFiles` so stale unavailable marks don't outlive
  // the entries.
  foreach(string path in cleanedFiles){ if(!string.IsNullOrWhiteSpace(path))unavailableAutoFiles.Remove(path); }
  HashSet<int> missingSpotIds=new HashSet<int>(missingSpots.Select(spot=>spot.Id));
  HashSet<string> missingSpotFiles=new HashSet<string>(missingSpots.Select(spot=>MusicImportService.NormalizePath(spot.FileName)),StringComparer.OrdinalIgnoreCase);
  int songsRemoved=songs.RemoveAll(song=>missingSongs.Contains(song));
  int spotsRemoved=spots==null?0:spots.RemoveAll(spot=>missingSpots.Contains(spot));
  // A schedule goes if it matches either a removed spot id or a removed spot's file.
  int schedulesRemoved=RemoveMissingSpotSchedules(missingSpotIds,missingSpotFiles);
  // Besides missing spot files, any queued track whose file no longer exists is also removed.
  int queueRemoved=RemoveMissingQueueTracks(missingSpotFiles);
  RenumberQueue();SaveLibrary();RefreshCategoryFilter();RefreshLibrary();RefillQueue();RefreshQueue();
  Say("Cleaned songs "+songsRemoved+" | spots "+spotsRemoved+" | schedules "+schedulesRemoved+" | queue "+queueRemoved);
 }
 void RelinkMissingSongs(object sender,EventArgs e){
  List<Song> missing=MissingMusicSongs().ToList();
  if(missing.Count==0){Say("No missing music files to relink");return;}
  using(FolderBrowserDialog fb=new FolderBrowserDialog(){Description="Select the new music folder to relink missing songs"}){
   if(fb.ShowDialog(this)!=DialogResult.OK)return;
   int scanned;
   Dictionary<string,List<string>> index=BuildRelinkIndex(fb.SelectedPath,out scanned);
   // Holds normalized paths already used, so two missing songs are never relinked to the same
   // file.
   HashSet<string> claimed=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   int relinked=0;
   foreach(Song song in missing){
    string oldFile=song.FileName;
    string match=FindRelinkMatch(song,index,claimed);
    if(string.IsNullOrWhiteSpace(match))continue;
    song.FileName=match;claimed.Add(MusicImportService.NormalizePath(match));
    // Both the old and new paths are cleared from the unavailable set, so neither keeps a stale
    // mark.
    unavailableAutoFiles.Remove(MusicImportService.NormalizePath(oldFile));unavailableAutoFiles.Remove(MusicImportService.NormalizePath(match));
    // Passes the old name so other references to it can be moved to the new file.
    UpdateTrackFileReferences(song,oldFile);
    relinked++;
   }
   if(relinked>0){SaveLibrary();RefreshLibrary();RefreshQueue();Say("Relinked "+relinked+"/"+missing.Count+" missing songs from "+scanned+" files");}
   else Say("No safe relink matches found in "+scanned+" files");
  }
 }
 /// <summary>
 /// Spots and null entries are skipped; a song is yielded only when its file cannot be confirmed.
 /// </summary>
 IEnumerable<Song> MissingMusicSongs(){ foreach(Song song in songs){ if(song==null||RadioCategories.IsSpots(song.Category))continue; if(!SafeFileExists(song.FileName))yield return song; } }
 IEnumerable<SpotItem> MissingSpots(){ foreach(SpotItem spot in spots){ if(spot==null)continue; if(!SafeFileExists(spot.FileName))yield return spot; } }
 /// <summary>
 /// Walks backward so `RemoveAt` never shifts an index not yet visited. Null schedules are kept.
 /// </summary>
 int RemoveMissingSpotSchedules(ISet<int> missingSpotIds,ISet<string> missingSpotFiles){ if(spotSchedules==null)return 0; int removed=0; for(int i=spotSchedules.Count-1;i>=0;i--){ SpotScheduleItem schedule=spotSchedules[i]; if(schedule==null)continue; string file=MusicImportService.NormalizePath(schedule.FileName); bool missing=(missingSpotIds!=null && missingSpotIds.Contains(schedule.SpotId)) || (!string.IsNullOrWhiteSpace(file) && missingSpotFiles!=null && missingSpotFiles.Contains(file)); if(missing){spotSchedules.RemoveAt(i);removed++;} } return removed; }
 /// <summary>
 /// Spot tracks are removed when their file is in the missing set or absent from disk; other tracks
 /// only when absent. A null track has no file, so it is removed too.
 /// </summary>
 int RemoveMissingQueueTracks(ISet<string> missingSpotFiles){ if(queue==null)return 0; int removed=0; for(int i=queue.Count-1;i>=0;i--){ PlaylistTrack track=queue[i]; bool spot=IsSpotTrack(track); bool missing=false; if(spot){ string file=MusicImportService.NormalizePath(track==null?null:track.FileName); missing=(!string.IsNullOrWhiteSpace(file) && missingSpotFiles!=null && missingSpotFiles.Contains(file)) || !SafeFileExists(track==null?null:track.FileName); } else missing=!SafeFileExists(track==null?null:track.FileName); if(missing){queue.RemoveAt(i);removed++;} } return removed; }
 /// <summary>
 /// A blank name or any exception from the check counts as missing.
 /// </summary>
 static bool SafeFileExists(string fileName){ try{return !string.IsNullOrWhiteSpace(fileName)&&File.Exists(fileName);}catch{return false;} }
 /// <summary>
 /// Each scanned file is indexed under three keys: artist+title, title only and file name. The
 /// prefixes stop one kind of key colliding with another, and keys ignore case. The id 0 is
 /// harmless because the candidate song never enters the library.
 /// </summary>
 Dictionary<string,List<string>> BuildRelinkIndex(string folder,out int scanned){ Dictionary<string,List<string>> index=new Dictionary<string,List<string>>(StringComparer.OrdinalIgnoreCase); scanned=0; foreach(string file in MusicImportService.EnumerateAudioFiles(folder)){ scanned++; Song candidate=MusicImportService.CreateSongFromFile(file,0); AddRelinkCandidate(index,"track|"+TrackTitleKey(candidate.Artist,candidate.Title),file); AddRelinkCandidate(index,"title|"+NormalizeTitleText(candidate.Title),file); AddRelinkCandidate(index,"file|"+FileNameKey(file),file); } return index; }
}
}
