/*
 * The three decal kinds, named Bullet, Flame and Bomb.
 */
namespace Medusa
{
	public enum DecalType
	{
		Bullet,
		Flame,
		Bomb
	}
}
