/*
 * Works out how a source kit's sounds become one program. Samples that exceed the MPC 500 pad
 * count, a single HFE disk or the RAM budget move from Sounds to Missing with a reason and
 * category, and user notes pile up in warnings. For HFE output, Allocate then packs the remaining
 * samples onto at most three disk images. An InvalidDataException raised while planning becomes
 * the result's error instead of escaping.
 */
namespace Mpc.Core;
using System.IO;
public static class Planner{
 public static Planned Plan(Kit source,Options o,CancellationToken ct=default){
  var sounds=source.Sounds.ToList(); var missing=source.Missing.ToList(); var warnings=source.Warnings.ToList(); var mapping=new Dictionary<int,int>(); IReadOnlyList<int[]> layout=Array.Empty<int[]>(); string? error=source.Error;
  try{ ct.ThrowIfCancellationRequested(); if(error is null){
  // Sounds beyond PadCount are removed, while entries already in Missing beyond it are only
  // recategorised.
  if(o.Model=="500"){missing=missing.Select(m=>m.Pad>o.PadCount?m with{Category="omitted_for_pad_limit",Reason=m.Reason+" Outside MPC 500's 48 pads."}:m).ToList();foreach(var s in sounds.Where(s=>s.Pad>o.PadCount).ToArray()){void Omit(Sound s2,string reason,string category){sounds.Remove(s2);missing.Add(new(s2.Pad,s2.Name,reason,category));}Omit(s,"MPC 500 has 48 destination pads; source positions 49–64 are omitted.","omitted_for_pad_limit");} warnings.Add("MPC 500: source positions 1–48 map consecutively to A01–D12. Empty pads do not shift later assignments.");}
  // Each size is rounded up to whole clusters before it is compared with one disk: with a
  // 1024-byte cluster, 1500 bytes counts as 2048.
  if(o.IsHfe) foreach(var s in sounds.ToArray()){void Omit(Sound s2,string r,string cat){sounds.Remove(s2);missing.Add(new(s2.Pad,s2.Name,r,cat));} if(((long)o.SampleSize(s)+o.Cluster-1)/o.Cluster*o.Cluster>o.DiskBytes)Omit(s,$"Too long for one HFE: {StoredAudio.For(s,o.Pitch(s)).Frames/44100d:F1} s / {o.SampleSize(s)} bytes; disk limit {o.DiskBytes} bytes, {(o.DiskBytes-42)/(2d*(o.Mono?1:s.Wave.Channels))/44100d:F1} s. Whole samples cannot be split.","too_long_for_hfe");}
  long ram=sounds.Sum(s=>(long)o.SampleSize(s));
  // Drops the largest samples first, lower pad on ties, until the summed size fits RamMB MiB. ram
  // is decremented as it goes so the break test sees the running total.
  foreach(var s in sounds.OrderByDescending(o.SampleSize).ThenBy(s=>s.Pad).ToArray()){if(ram<=o.RamMB*1024L*1024L)break;void Omit(Sound s2,string reason,string cat){sounds.Remove(s2);missing.Add(new(s2.Pad,s2.Name,reason,cat));} ram-=o.SampleSize(s);Omit(s,$"Omitted to fit {o.RamMB} MiB sample RAM; largest samples first, pad retained empty.","omitted_for_ram");}
  Binary.Require(sounds.Count>0,"No convertible samples remain. See Details.");
  // If Allocate fails while compression is on and more than one sound remains, the current largest
  // sample is dropped and Allocate is retried. Otherwise the exception reaches the outer catch and
  // becomes error.
  if(o.IsHfe)
   while(true){ ct.ThrowIfCancellationRequested(); try{layout=Allocate(sounds.Select(o.SampleSize).ToArray(),o.ProgramSize(sounds.Count),o.DiskBytes,o.Cluster,ct);break;}catch(InvalidDataException) when(o.Compress&&sounds.Count>1){var largest=sounds.OrderByDescending(o.SampleSize).ThenBy(s=>s.Pad).First();void Omit(Sound s2,string reason,string cat){sounds.Remove(s2);missing.Add(new(s2.Pad,s2.Name,reason,cat));}Omit(largest,"Omitted to fit three HFE images after octave compression; largest first.","omitted_for_three_hfe_limit");}}
  else layout=new[]{Enumerable.Range(0,sounds.Count).ToArray()};
  // Group 0 means no group. Groups whose id fits in the slot count keep that id, and the rest take
  // the lowest unused slots in order. For example, groups 2 and 7 with 4 slots map to 2 and 1.
  var realGroups=sounds.Select(s=>s.Group).Where(g=>g>0).Distinct().OrderBy(g=>g).ToArray();
  // Native exclusive mutes: group 1 → MUTE 1, 2→2 ... excess → next free.
  if(o.Wav||o.NativeMute){int max=o.Wav?32:4;Binary.Require(realGroups.Length<=max,$"More than {max} mute groups cannot be preserved.");foreach(int id in realGroups.Where(id=>id<=max))mapping[id]=id;var free=new Queue<int>(Enumerable.Range(1,max).Except(mapping.Values));foreach(int id in realGroups.Where(id=>!mapping.ContainsKey(id))){mapping[id]=free.Dequeue();warnings.Add($"Mute group {id} → MUTE {mapping[id]}.");}warnings.Add(o.Wav?"Native mute groups; MPC1000-compatible PGM + WAV. Selected playback ranges rendered into WAV; loops use smpl metadata.":"Native MUTE 1–4 requires the vubeatz mod pack.");}
  else foreach(int id in realGroups)if(sounds.Count(s=>s.Group==id)>3)warnings.Add($"Mute group {id} omitted: stock MPC has two mute targets per pad.");
  if(o.Compress)warnings.Add("Octave compression: source tuning plus 12 semitones rendered into shortened audio; PGM TUNE -120. Lossy reduced bandwidth. Trim and loop scaled with the audio.");else if(!o.Wav)warnings.Add("Full sample audio retained; trim/end/loop stored in SND metadata.");
  if(o.Mono)warnings.Add("Mono averages (L+R)/2 before quantisation. No normalisation.");
  warnings.Add($"RAM budget {o.RamMB} MiB per program assumes expanded MPC memory. Loading/playback, loops and mute groups require hardware validation.");
  }}catch(InvalidDataException ex){error=ex.Message;}
  if(missing.Count>0)warnings.Add($"Incomplete program: {missing.Count} samples omitted; destination pads remain empty.");
  // The size covers the program plus every kept sample and is computed even when an error was
  // recorded.
  return new(source with{Sounds=sounds.ToArray(),Missing=missing.ToArray()},layout,mapping,warnings.ToArray(),error,o.ProgramSize(sounds.Count)+sounds.Sum(s=>(long)o.SampleSize(s)),o);
 }
 public static IReadOnlyList<int[]> Allocate(int[] sizes,int pgm,int capacity,int cluster,CancellationToken ct=default){
  // Sizes become whole clusters. checked makes an overflowing n+cluster-1 throw rather than wrap.
  int available=capacity/cluster;int[] units=sizes.Select(n=>checked(n+cluster-1)/cluster).ToArray();int pgmUnits=(pgm+cluster-1)/cluster;
  Binary.Require(pgmUnits<=available&&units.All(n=>n<=available),"One sample is larger than an HFE disk.");
  int total=units.Sum()+pgmUnits;Binary.Require(total<=available*3,"Exceeds three HFE disks. Try mono, compression or a larger HFE.");
  int[] order=Enumerable.Range(0,units.Length).OrderByDescending(i=>units[i]).ThenBy(i=>i).ToArray();
  // Starts at the fewest disks that could hold the total: with 100 units per disk and 250 needed,
  // count begins at 3.
  for(int count=Math.Max(1,(total+available-1)/available);count<=3;count++){
   // The program sits on disk 0, so its units come off that disk first.
   int[] free=Enumerable.Repeat(available,count).ToArray();free[0]-=pgmUnits;var bins=Enumerable.Range(0,count).Select(_=>new List<int>()).ToArray();var failed=new HashSet<string>();int attempts=0;
   // Depth-first search that places the largest sizes first and tries the fullest disk first. It
   // skips disks whose free space equals one already tried. Failed states are memoised by position
   // plus sorted free values, and more than 200000 calls aborts the search.
   bool Place(int pos){ct.ThrowIfCancellationRequested();Binary.Require(++attempts<=200000,"Disk allocation is too complex; program skipped.");if(pos==order.Length)return true;string key=pos+":"+string.Join(',',free.Order());if(failed.Contains(key))return false;int i=order[pos];var seen=new HashSet<int>();foreach(int b in Enumerable.Range(0,count).OrderBy(disk=>free[disk])){if(free[b]<units[i]||!seen.Add(free[b]))continue;free[b]-=units[i];bins[b].Add(i);if(Place(pos+1))return true;bins[b].RemoveAt(bins[b].Count-1);free[b]+=units[i];}failed.Add(key);return false;}
   // Each array holds indices into sizes, one array per disk.
   if(Place(0))return bins.Select(b=>b.ToArray()).ToArray();
  }throw new InvalidDataException("Whole samples cannot be placed on three disks.");
 }
}
