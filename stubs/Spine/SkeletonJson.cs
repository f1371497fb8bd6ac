// Replacement for the Spine runtime (namespace Spine): own minimal code written from the game's calls.
// Reads a skeleton exported as Spine JSON (bones, slots, skins with region and bounding-box attachments,
// events and animations) with System.Text.Json, binding region attachments to the atlas regions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Spine
{
	public class SkeletonJson
	{
		public float Scale = 1;
		Atlas atlas;

		public SkeletonJson(Atlas atlas)
		{
			this.atlas = atlas;
		}

		public SkeletonData ReadSkeletonData(string path)
		{
			var data = new SkeletonData { Name = Path.GetFileNameWithoutExtension(path) };
			using (var doc = JsonDocument.Parse(File.ReadAllText(path)))
			{
				JsonElement root = doc.RootElement, e;
				if (root.TryGetProperty("bones", out e))
				{
					foreach (var b in e.EnumerateArray())
					{
						string parent = Str(b, "parent");
						// A parent name not found among the bones read so far gives a null parent
						// in this stub, so the bone becomes a root; the Spine runtime throws for a
						// parent bone it cannot find.
						data.Bones.Add(new BoneData {
							Name = Str(b, "name"),
							Parent = parent == null ? null : data.Bones.Find(p => p.Name == parent),
							Length = Num(b, "length", 0) * Scale,
							X = Num(b, "x", 0) * Scale,
							Y = Num(b, "y", 0) * Scale,
							Rotation = Num(b, "rotation", 0),
							ScaleX = Num(b, "scaleX", 1),
							ScaleY = Num(b, "scaleY", 1),
							FlipX = Bool(b, "flipX"),
							FlipY = Bool(b, "flipY")
						});
					}
				}
				if (root.TryGetProperty("slots", out e))
				{
					foreach (var s in e.EnumerateArray())
					{
						string bone = Str(s, "bone");
						// A slot whose bone name is unknown gets bone index -1 here, where the
						// Spine runtime throws.
						var sd = new SlotData { Name = Str(s, "name"), BoneIndex = data.Bones.FindIndex(b => b.Name == bone), AttachmentName = Str(s, "attachment") };
						string color = Str(s, "color");
						if (color != null)
						{
							float[] c = Color(color);
							sd.R = c[0];
							sd.G = c[1];
							sd.B = c[2];
							sd.A = c[3];
						}
						data.Slots.Add(sd);
					}
				}
				if (root.TryGetProperty("skins", out e))
				{
					foreach (var skinProp in e.EnumerateObject())
					{
						var skin = new Skin { Name = skinProp.Name };
						foreach (var slotProp in skinProp.Value.EnumerateObject())
						{
							int slotIndex = data.Slots.FindIndex(s => s.Name == slotProp.Name);
							foreach (var att in slotProp.Value.EnumerateObject())
							{
								Attachment a = ReadAttachment(att.Name, att.Value);
								if (a != null)
									skin.Attachments[(slotIndex, att.Name)] = a;
							}
						}
						data.Skins.Add(skin);
						if (skin.Name == "default")
							data.DefaultSkin = skin;
					}
				}
				var eventDefaults = new Dictionary<string, JsonElement>();
				if (root.TryGetProperty("events", out e))
				{
					foreach (var ev in e.EnumerateObject())
						eventDefaults[ev.Name] = ev.Value;
				}
				if (root.TryGetProperty("animations", out e))
				{
					foreach (var anim in e.EnumerateObject())
						data.Animations.Add(ReadAnimation(anim.Name, anim.Value, data, eventDefaults));
				}
			}
			return data;
		}

		Attachment ReadAttachment(string name, JsonElement map)
		{
			string type = Str(map, "type") ?? "region";
			if (type == "boundingbox")
			{
				var box = new BoundingBoxAttachment { Name = name };
				JsonElement v = map.GetProperty("vertices");
				box.Vertices = new float[v.GetArrayLength()];
				int i = 0;
				foreach (var n in v.EnumerateArray())
					box.Vertices[i++] = n.GetSingle() * Scale;
				return box;
			}
			// This stub drops every attachment type except region and bounding box (meshes, for
			// instance); the Spine runtime reads those other types.
			if (type != "region")
				return null;
			string path = Str(map, "path") ?? Str(map, "name") ?? name;
			AtlasRegion region = atlas.FindRegion(path);
			if (region == null)
				throw new InvalidDataException("Region not found in atlas: " + path);
			var a = new RegionAttachment {
				Name = name,
				X = Num(map, "x", 0) * Scale,
				Y = Num(map, "y", 0) * Scale,
				Rotation = Num(map, "rotation", 0),
				ScaleX = Num(map, "scaleX", 1),
				ScaleY = Num(map, "scaleY", 1),
				Width = Num(map, "width", region.OriginalWidth) * Scale,
				Height = Num(map, "height", region.OriginalHeight) * Scale,
				Texture = region.Page.Texture,
				Normal = region.Page.Normal,
				Emissive = region.Page.Emissive,
				Refraction = region.Page.Refraction
			};
			a.SetRegion(a.Texture.Width, a.Texture.Height, region.X, region.Y, region.Width, region.Height,
				region.OriginalWidth, region.OriginalHeight, region.OffsetX, region.OffsetY, region.Rotate);
			return a;
		}

		Animation ReadAnimation(string name, JsonElement map, SkeletonData data, Dictionary<string, JsonElement> eventDefaults)
		{
			var anim = new Animation { Name = name };
			JsonElement e;
			if (map.TryGetProperty("bones", out e))
			{
				foreach (var boneProp in e.EnumerateObject())
				{
					int boneIndex = data.Bones.FindIndex(b => b.Name == boneProp.Name);
					// Only rotate, translate and scale timelines are read here; any other bone
					// timeline is skipped without error.
					foreach (var tl in boneProp.Value.EnumerateObject())
					{
						if (tl.Name == "rotate")
							anim.Timelines.Add(Curves(new RotateTimeline { BoneIndex = boneIndex }, tl.Value, k => new[] { Num(k, "angle", 0) }));
						else if (tl.Name == "translate")
							anim.Timelines.Add(Curves(new TranslateTimeline { BoneIndex = boneIndex }, tl.Value, k => new[] { Num(k, "x", 0) * Scale, Num(k, "y", 0) * Scale }));
						else if (tl.Name == "scale")
							anim.Timelines.Add(Curves(new ScaleTimeline { BoneIndex = boneIndex }, tl.Value, k => new[] { Num(k, "x", 1), Num(k, "y", 1) }));
					}
				}
			}
			if (map.TryGetProperty("slots", out e))
			{
				foreach (var slotProp in e.EnumerateObject())
				{
					int slotIndex = data.Slots.FindIndex(s => s.Name == slotProp.Name);
					foreach (var tl in slotProp.Value.EnumerateObject())
					{
						if (tl.Name == "color")
							anim.Timelines.Add(Curves(new ColorTimeline { SlotIndex = slotIndex }, tl.Value, k => Color(Str(k, "color"))));
						else if (tl.Name == "attachment")
						{
							var t = new AttachmentTimeline { SlotIndex = slotIndex };
							int n = tl.Value.GetArrayLength(), i = 0;
							t.Times = new float[n];
							t.Names = new string[n];
							foreach (var k in tl.Value.EnumerateArray())
							{
								t.Times[i] = Num(k, "time", 0);
								t.Names[i++] = Str(k, "name");
							}
							anim.Timelines.Add(t);
						}
					}
				}
			}
			if (map.TryGetProperty("events", out e))
			{
				var t = new EventTimeline();
				int n = e.GetArrayLength(), i = 0;
				t.Times = new float[n];
				t.Events = new Event[n];
				foreach (var k in e.EnumerateArray())
				{
					string evName = Str(k, "name");
					JsonElement def;
					// An event name with no entry in the skeleton's events section falls back to
					// zero and null values here; the Spine runtime throws for an unknown event.
					eventDefaults.TryGetValue(evName, out def);
					bool hasDef = def.ValueKind == JsonValueKind.Object;
					t.Times[i] = Num(k, "time", 0);
					t.Events[i++] = new Event {
						Name = evName,
						Int = (int)Num(k, "int", hasDef ? Num(def, "int", 0) : 0),
						Float = Num(k, "float", hasDef ? Num(def, "float", 0) : 0),
						String = Str(k, "string") ?? (hasDef ? Str(def, "string") : null)
					};
				}
				anim.Timelines.Add(t);
			}
			foreach (var t in anim.Timelines)
				anim.Duration = Math.Max(anim.Duration, t.Times.Length > 0 ? t.Times[t.Times.Length - 1] : 0);
			return anim;
		}

		static CurveTimeline Curves(CurveTimeline t, JsonElement keys, Func<JsonElement, float[]> values)
		{
			int n = keys.GetArrayLength(), i = 0;
			t.Times = new float[n];
			t.Values = new float[n][];
			t.Curves = new float[n][];
			foreach (var k in keys.EnumerateArray())
			{
				t.Times[i] = Num(k, "time", 0);
				t.Values[i] = values(k);
				JsonElement c;
				if (k.TryGetProperty("curve", out c))
				{
					if (c.ValueKind == JsonValueKind.String && c.GetString() == "stepped")
						t.Curves[i] = new float[0];
					else if (c.ValueKind == JsonValueKind.Array && c.GetArrayLength() == 4)
						t.Curves[i] = new[] { c[0].GetSingle(), c[1].GetSingle(), c[2].GetSingle(), c[3].GetSingle() };
				}
				i++;
			}
			return t;
		}

		static string Str(JsonElement map, string key)
		{
			JsonElement v;
			return map.TryGetProperty(key, out v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
		}

		static float Num(JsonElement map, string key, float fallback)
		{
			JsonElement v;
			return map.TryGetProperty(key, out v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : fallback;
		}

		static bool Bool(JsonElement map, string key)
		{
			JsonElement v;
			return map.TryGetProperty(key, out v) && v.ValueKind == JsonValueKind.True;
		}

		/// <summary>"rrggbbaa" hex to four floats in 0..1.</summary>
		static float[] Color(string hex)
		{
			var c = new float[4];
			for (int i = 0; i < 4; i++)
				c[i] = int.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f;
			return c;
		}
	}
}
