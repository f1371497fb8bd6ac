/*
 * Writes a small level section as XML to a temporary file and reads it back with the project's
 * deserializer. It checks that each entity element's xsi:type yields the matching subclass, that
 * its placed fields come through, and that the section's width comes through too.
 */
using System.IO;
using Microsoft.Xna.Framework;
using Xunit;

namespace Medusa.Tests
{
	public class LevelFileTests
	{
		[Fact]
		public void LevelSectionReadsEachEntityKindWithItsPlacedData()
		{
			string path = Path.GetTempFileName();
			// The xsi prefix is declared on the root because an undeclared prefix makes the XML
			// ill-formed.
			File.WriteAllText(path,
				"<LevelSection xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><Entities>" +
				"<Entity xsi:type=\"Character\"><ID>7</ID><Position><X>10</X><Y>20</Y></Position><Classname>Gunhead</Classname><Player>true</Player></Entity>" +
				"<Entity xsi:type=\"Brush\"><ID>8</ID><TextureName>Walls\\plate</TextureName><Opaque>true</Opaque></Entity>" +
				"<Entity xsi:type=\"GameObject\"><ID>9</ID><Classfile>Doors\\door</Classfile><Locked>true</Locked></Entity>" +
				"</Entities><Width>300</Width></LevelSection>");
			try
			{
				LevelSection section = ProjectMercury.Util.DeserializeObject<LevelSection>(path);

				Character player = Assert.IsType<Character>(section.Entities[0]);
				Assert.True(player.Player);
				Assert.Equal("Gunhead", player.Classname);
				Assert.Equal(new Vector2(10, 20), player.Position);
				// The XML holds no Type element, so the entity kind must follow from the class
				// that was deserialized.
				Assert.Equal(EntityType.CHARACTER, player.Type);
				Brush brush = Assert.IsType<Brush>(section.Entities[1]);
				Assert.True(brush.Opaque);
				Assert.Equal(EntityType.BRUSH, brush.Type);
				GameObject door = Assert.IsType<GameObject>(section.Entities[2]);
				Assert.Equal("Doors\\door", door.Classfile);
				Assert.True(door.Locked);
				Assert.Equal(300f, section.Width);
			}
			finally
			{
				// The temporary file is deleted even when an assertion throws.
				File.Delete(path);
			}
		}
	}
}
