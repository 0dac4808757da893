/*
 * Validates and scores recorded golf shots against the ball simulator. Evaluate checks the
 * tolerances and every shot before simulating anything. It then rebuilds each non-excluded shot's
 * conditions and simulates it on a flat tilted plane. These conditions are the green speed,
 * weather, wind and launch, plus the shot's slope and surface. Each reference metric that the
 * record supplies becomes a MetricComparison with a signed error and a tolerance. A comparison
 * passes when the shot is not excluded and every listed metric is within tolerance, which also
 * holds when no metrics were listed.
 */
using System; using System.Collections.Generic; using LannoRex.Core; namespace LannoRex.Physics { [Serializable] public sealed class RecordedShot { public string Id, Club, Source, ReferenceKind, Mode = "flight", Split, ExclusionReason; public double SlopeRightPercent, SlopeForwardPercent, BallSpeedMph, LaunchDeg, AzimuthDeg, SpinRpm, SpinAxisDeg, AltitudeM, TemperatureC = 25, HumidityPercent, SurfacePressureHpa, StimpFeet = 10, WindRightMps, WindForwardMps; public string Surface = SurfaceType.Fairway.ToString(); public double? CarryM, ApexM, CarryOfflineM, DescentDeg, TotalM, RestRightM, RestForwardM, StopTimeS; } [Serializable] public sealed class ValidationTolerances { public double CarryAbsoluteM = 2, CarryPercent = 4, ApexM = 2, OfflineM = 3, DescentDeg = 3, TotalAbsoluteM = 3, TotalPercent = 5, PuttDistanceM = .15, PuttPositionM = .1, StopTimeS = .3; } public sealed class MetricComparison { public string Metric; public double Reference, Simulated, Tolerance; public double Error => Simulated - Reference; public bool Passed => Math.Abs(Error) <= Tolerance; } public sealed class RecordedShotComparison { public RecordedShot Shot; public readonly List<MetricComparison> Metrics = new List<MetricComparison>(); public bool Excluded => !string.IsNullOrWhiteSpace(Shot.ExclusionReason); public bool Independent => !Excluded && Shot.ReferenceKind == "measured" && Shot.Split == "holdout"; public bool Passed => !Excluded && Metrics.TrueForAll(m=>m.Passed); } public static class RecordedShotValidation { public static List<RecordedShotComparison> Evaluate(IReadOnlyList<RecordedShot> shots, ValidationTolerances tolerances = null) {
 // A null or empty batch is rejected outright rather than returning an empty result.
 if (shots == null || shots.Count == 0) throw new ArgumentException("Provide at least one recorded shot.");
 // A null tolerances argument falls back to the defaults. Each tolerance must be finite and within
 // 0 to 1000.
 var tol=tolerances??new ValidationTolerances(); foreach(var v in new[]{tol.CarryAbsoluteM,tol.CarryPercent,tol.ApexM,tol.OfflineM,tol.DescentDeg,tol.TotalAbsoluteM,tol.TotalPercent,tol.PuttDistanceM,tol.PuttPositionM,tol.StopTimeS}) Check(v,0,1000,"tolerance");
 // Every record is validated before any simulation, so one bad record fails the whole batch with
 // no partial results. Ids are compared ignoring case, so "A1" and "a1" count as duplicates.
 var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase); var result=new List<RecordedShotComparison>(); foreach(var s in shots){ Validate(s); if(!ids.Add(s.Id))throw new ArgumentException("Duplicate shot id: "+s.Id); }
 // Excluded shots still appear in the result, in input order, but with no metrics and Passed
 // false.
 foreach(var s in shots){ var c=new RecordedShotComparison{Shot=s}; result.Add(c); if(c.Excluded) continue;
  // The green's rolling resistance is derived from this shot's StimpFeet under standard gravity.
  var surface=SurfaceSet.CreateDefault(); surface.green.rollingResistance=SurfaceProperties.RollingResistanceFromStimp(s.StimpFeet,FlightEnvironment.StandardGravity);
  // Wind right maps to X and wind forward to Z with no vertical part, matching the X/Z rest
  // offsets below.
  var env=new FlightEnvironment(Atmosphere.FromWeather(s.AltitudeM,s.TemperatureC,s.HumidityPercent,s.SurfacePressureHpa),new Vec3(s.WindRightMps,0,s.WindForwardMps),FlightEnvironment.StandardGravity);
  var shot=new Shot(BallLaunch.FromLaunchMonitorUnits(s.BallSpeedMph,s.LaunchDeg,s.AzimuthDeg,s.SpinRpm,s.SpinAxisDeg),"Recorded validation");
  // Putts were already forced by Validate to have zero launch and spin and a Green surface.
  if(s.Mode=="putt") shot=shot.WithKind(ShotKind.Putt);
  var sim=new BallSimulator(surfaces:surface).Simulate(shot,ShotSetup.Default,env,new ReferencePlane(s));
  // A ball that never stops aborts the entire evaluation instead of recording a failed comparison.
  if(sim.GroundTimeLimitReached) throw new ArgumentException(s.Id+": ball did not stop within the simulation limit; an infinite downhill plane cannot represent this recording.");
  // The tolerance is the larger of the absolute and percentage limits. A 200 m carry gives
  // 200*4/100 = 8 m, while a 30 m carry gives 1.2 m, so the 2 m floor applies.
  Add(c,"carry_m",s.CarryM,sim.CarryDistance,Math.Max(tol.CarryAbsoluteM,(s.CarryM??0)*tol.CarryPercent/100));
  Add(c,"apex_m",s.ApexM,sim.ApexHeight,tol.ApexM);
  Add(c,"offline_m",s.CarryOfflineM,sim.CarryOffline,tol.OfflineM);
  // The simulator reports the landing angle in radians, while the reference is in degrees.
  Add(c,"descent_deg",s.DescentDeg,UnitConversion.RadToDeg(sim.LandingAngleRad),tol.DescentDeg);
  // Putts use the fixed 0.15 m default instead of the percentage rule.
  Add(c,"total_m",s.TotalM,sim.TotalDistance,s.Mode=="putt"?tol.PuttDistanceM:Math.Max(tol.TotalAbsoluteM,(s.TotalM??0)*tol.TotalPercent/100));
  // Rest offsets are measured from the simulated start position, not the origin.
  Add(c,"rest_right_m",s.RestRightM,sim.RestPosition.X-sim.StartPosition.X,s.Mode=="putt"?tol.PuttPositionM:tol.OfflineM);
  Add(c,"rest_forward_m",s.RestForwardM,sim.RestPosition.Z-sim.StartPosition.Z,s.Mode=="putt"?tol.PuttPositionM:tol.TotalAbsoluteM);
  // The stop time is compared with the simulator's total elapsed time.
  Add(c,"stop_time_s",s.StopTimeS,sim.TotalTime,tol.StopTimeS);
 }
 return result; }
 /// <summary>
 /// A null shot, or one with a blank Id, Club or Source, throws.
 /// </summary>
 static void Validate(RecordedShot s){ if(s==null) throw new ArgumentException("A shot cannot be null."); if(string.IsNullOrWhiteSpace(s.Id)||string.IsNullOrWhiteSpace(s.Club)||string.IsNullOrWhiteSpace(s.Source))throw new ArgumentException("Every shot requires Id, Club and Source.");
 // Excluded shots return after the ReferenceKind and Split checks, so their physics fields and
 // metrics are never range-checked.
 if(s.ReferenceKind!="measured"&&s.ReferenceKind!="monitor-predicted"&&s.ReferenceKind!="published-reference"&&s.ReferenceKind!="synthetic") throw new ArgumentException(s.Id+": invalid ReferenceKind."); if(s.Split!="holdout"&&s.Split!="calibration") throw new ArgumentException(s.Id+": Split must be holdout or calibration."); if(!string.IsNullOrWhiteSpace(s.ExclusionReason))return;
 if(s.Mode!="flight"&&s.Mode!="putt") throw new ArgumentException(s.Id+": Mode must be flight or putt.");
 // For putts, LaunchDeg must be exactly 0 because the range collapses to [0, 0]. The putt-specific
 // rule runs before the general spin ranges.
 Check(s.SlopeRightPercent,-10,10,s.Id+" SlopeRightPercent");Check(s.SlopeForwardPercent,-10,10,s.Id+" SlopeForwardPercent");Check(s.BallSpeedMph,.1,250,s.Id+" BallSpeedMph");Check(s.LaunchDeg,s.Mode=="putt"?0:.01,s.Mode=="putt"?0:85,s.Id+" LaunchDeg");if(s.Mode=="putt"&&(s.SpinRpm!=0||s.SpinAxisDeg!=0||s.Surface!="Green"||s.CarryM!=null||s.ApexM!=null||s.CarryOfflineM!=null||s.DescentDeg!=null))throw new ArgumentException(s.Id+": putts require Green, zero launch/spin fields, and no flight metrics; this tests a zero-spin ground release, including skid-to-roll but not launch hop.");Check(s.AzimuthDeg,-90,90,s.Id+" AzimuthDeg");Check(s.SpinRpm,0,20000,s.Id+" SpinRpm");Check(s.SpinAxisDeg,-180,180,s.Id+" SpinAxisDeg");
 // A pressure of 0 selects the standard atmosphere. Anything between 0 and 450 hPa passes Check
 // but is then rejected.
 Check(s.AltitudeM,-500,5000,s.Id+" AltitudeM");Check(s.TemperatureC,-20,50,s.Id+" TemperatureC");Check(s.HumidityPercent,0,100,s.Id+" HumidityPercent");Check(s.SurfacePressureHpa,0,1100,s.Id+" SurfacePressureHpa");if(s.SurfacePressureHpa!=0&&s.SurfacePressureHpa<450)throw new ArgumentException(s.Id+": pressure must be 0 (ISA) or 450–1100 hPa.");Check(s.WindRightMps,-30,30,s.Id+" WindRightMps");Check(s.WindForwardMps,-30,30,s.Id+" WindForwardMps");Check(s.StimpFeet,4,16,s.Id+" StimpFeet");
 // The name must round-trip exactly. "3" parses but prints as "Green", "99" parses but is
 // undefined, and a wrong-case name fails TryParse, which is case-sensitive here.
 SurfaceType surface; if(!Enum.TryParse(s.Surface,out surface)||!Enum.IsDefined(typeof(SurfaceType),surface)||surface.ToString()!=s.Surface||surface==SurfaceType.Water)throw new ArgumentException(s.Id+": Surface must name a solid SurfaceType.");
 if(s.Mode=="flight"&&s.CarryM==null)throw new ArgumentException(s.Id+": CarryM is required; simulated session exports are not reference measurements.");
 // Putts need all four ground metrics because they have no flight metrics to compare.
 if(s.Mode=="putt"&&(s.TotalM==null||s.RestRightM==null||s.RestForwardM==null||s.StopTimeS==null))throw new ArgumentException(s.Id+": putts require TotalM, RestRightM, RestForwardM and StopTimeS.");
 Optional(s.CarryM,.01,600,s.Id+" CarryM");Optional(s.ApexM,0,200,s.Id+" ApexM");Optional(s.CarryOfflineM,-600,600,s.Id+" CarryOfflineM");Optional(s.DescentDeg,-90,90,s.Id+" DescentDeg");Optional(s.TotalM,0,1000,s.Id+" TotalM");Optional(s.RestRightM,-1000,1000,s.Id+" RestRightM");Optional(s.RestForwardM,-1000,1000,s.Id+" RestForwardM");Optional(s.StopTimeS,.01,120,s.Id+" StopTimeS"); }
 /// <summary>
 /// NaN would slip past plain less-than and greater-than comparisons, so it is rejected explicitly.
 /// </summary>
 static void Check(double value,double min,double max,string name){ if(double.IsNaN(value)||double.IsInfinity(value)||value<min||value>max)throw new ArgumentException(name+" must be finite and in ["+min+", "+max+"]."); }
 static void Optional(double? value,double min,double max,string name){ if(value.HasValue)Check(value.Value,min,max,name); }
 /// <summary>
 /// Null references are skipped, so metrics missing from a record never affect Passed.
 /// </summary>
 static void Add(RecordedShotComparison c,string metric,double? reference,double simulated,double tolerance){ if(reference.HasValue)c.Metrics.Add(new MetricComparison{Metric=metric,Reference=reference.Value,Simulated=simulated,Tolerance=tolerance}); }
 /// <summary>
 /// Height is (x*SlopeRight + z*SlopeForward)/100, so a 2% forward slope gives 0.2 m at z = 10. The
 /// normal (-sr/100, 1, -sf/100) is perpendicular to that plane. Enum.Parse succeeds because
 /// Validate accepted only exact surface names.
 /// </summary>
 sealed class ReferencePlane:IGround { readonly RecordedShot _shot; readonly Vec3 _normal; readonly SurfaceType _surface; public ReferencePlane(RecordedShot shot){_shot=shot;_normal=new Vec3(-shot.SlopeRightPercent/100,1,-shot.SlopeForwardPercent/100).Normalized;_surface=(SurfaceType)Enum.Parse(typeof(SurfaceType),shot.Surface);} public GroundSample Sample(double x,double z)=>new GroundSample((x*_shot.SlopeRightPercent+z*_shot.SlopeForwardPercent)/100,_normal,_surface); }
 }
}
