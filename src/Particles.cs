/*
 * Loads compiled particle effects from the Content\Particles folder and sorts them by file name
 * into background and game dictionaries. It then flattens them into the GParticles, BGParticles
 * and AllParticles lists. TriggerLine aims and fires one effect's line emitter along a segment
 * between two points.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using ProjectMercury;
using ProjectMercury.Emitters;

namespace Medusa
{
	public class Particles
	{
		public static Dictionary<string,ParticleEffect> GameParticles;
		
		public static Dictionary<string,ParticleEffect> BackgroundParticles;
		
		public static List<ParticleEffect> AllParticles;
		
		public static List<ParticleEffect> BGParticles;
		
		public static List<ParticleEffect> GParticles;
		
		public static void TriggerLine(Entity Ent, ParticleEffect Effect, Vector2 Origin, Vector2 End)
		{
			// The effect must contain an emitter named "fire" that is a LineEmitter.
			var FireEmitter = (Effect["fire"] as LineEmitter);
			
			// Distance points from End to Origin, so the angle and length describe the whole
			// segment.
			var Distance = Origin - End;
			
			FireEmitter.Angle = (float)Math.Atan2(Distance.Y,Distance.X);
			
			FireEmitter.Length = ConvertUnits.ToDisplayUnits(Distance.Length());
			
			// Longer lines release one particle per 16 display units, e.g. length 160 gives 10;
			// lines of 10 or less release 5.
			if ((int)FireEmitter.Length > 10)
			{
				FireEmitter.ReleaseQuantity = (int)FireEmitter.Length / 16;
			} else {
				FireEmitter.ReleaseQuantity = 5;
			}
			
			// Origin - Distance/2 equals the midpoint (Origin + End)/2, so the line is centred on
			// the segment.
			Effect.Trigger(Origin - (Distance / 2), Ent.ID);
			
		}
		
		public static void LoadParticles(ScreenManager ScreenManager)
		{
			GameParticles = new Dictionary<string, ParticleEffect>();
			BackgroundParticles = new Dictionary<string, ParticleEffect>();
			
			var ParticleDirectory = ProjectMercury.Util.GetDirectoryInfo("Content\\Particles\\");
			
			var Files = ParticleDirectory.GetFiles("*.xnb");
			
			var LoadedParticles = new List<ParticleEffect>();
			
			foreach (var item in Files) {
				var Name = Path.GetFileNameWithoutExtension(item.Name);
				// Files that fail here are skipped without logging.
				try
				{
					var Part = ScreenManager.Content.Load<ParticleEffect>("Particles\\"+Name);
					if (Name.Contains("background-"))
					{
						BackgroundParticles.Add(Name,Part);
					} else {
						GameParticles.Add(Name,Part);
					}
					LoadedParticles.Add(Part);
					Part.LoadContent(ScreenManager.Content);
					Part.Initialise();
				}
				catch (Exception) {
				}
			}
			
			GParticles = new List<ParticleEffect>();
			GParticles.AddRange(GameParticles.Values);
			
			BGParticles = new List<ParticleEffect>();
			BGParticles.AddRange(BackgroundParticles.Values);
			
			AllParticles = new List<ParticleEffect>();
			AllParticles.AddRange(GParticles);
			AllParticles.AddRange(BGParticles);
			
			foreach (var Part in AllParticles) {
				
				try {
					Part.LoadContent(ScreenManager.Content);
					Part.Initialise();
				}
				catch (Exception e)
				{
					var Name = Part.Name;
					// Game effects are logged under their file-name key; background effects keep
					// Part.Name.
					if (GameParticles.ContainsValue(Part))
					{
						Name = GameParticles.FirstOrDefault(x => x.Value == Part).Key;
					}
					
					ScreenManager.console.AddErrorToLog("Could not load particle effect content:" +Name+ " - " + e.ToString());
				}
				
			}
			
			
		}
	}
}
