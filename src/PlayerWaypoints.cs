/*
 * Builds a waypoint route for a character toward a goal and stores it in the character's
 * WaypointList. It takes the nearest usable waypoint with a clear line from the character, and the
 * nearest one with a clear line to the goal, each searched in grid cells within 100 units. It then
 * runs a best-first search over waypoint links using pooled AIPath nodes. The static lists and the
 * closed flags on waypoints are shared state, which every call resets.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Medusa;

namespace Medusa
{
	class PlayerWaypoints
	{
		static List<GameObject> ClosestWaypoints = new List<GameObject>();
		/// <summary>
		/// Nodes are taken by index and reset for each search, so the pool's Count caps the nodes
		/// one search can create. Indexing throws if the pool holds no entries.
		/// </summary>
		public static List<AIPath> _pooledPaths = new List<AIPath>(20000);
		/// <summary>
		/// Open list; the node picked for expansion is removed from it.
		/// </summary>
		static List<AIPath> _paths = new List<AIPath>(50);	
		/// <summary>
		/// Waypoints closed during this search, kept so their flags can be reset afterward.
		/// </summary>
		static List<GameObject> _closed = new List<GameObject>();
		static AIPath LastPath = new AIPath();
		static AIPath CurrentPath = new AIPath();
		
		public static void GetWaypointList(Character C, Vector2 Goal)
		{
			if (Engine.instance == null)
				return;
			
			C.WaypointList.Clear();
			C.WaypointGoal = Goal;
			C.WaypointCurrent = null;
			GameObject TargetWaypoint = null;
			
			Dictionary<long, List<GameObject>> WaypointGrid = Engine.instance.WaypointGrid;
			
			// Cells covering a 200-unit square around the character. The +1 lets the exclusive
			// loop bound include the cell holding the far edge.
			int I10 = Engine.GetWaypointGridI(C.Position.X - 100);
			int J10 = Engine.GetWaypointGridJ(C.Position.Y - 100);
			int I11 = Engine.GetWaypointGridI(C.Position.X + 100) + 1;
			int J11 = Engine.GetWaypointGridJ(C.Position.Y + 100) + 1;
			
			ClosestWaypoints.Clear();
			List<GameObject> Bucket;
			float Distance;
			
			for(int i = I10; i < I11; ++i)
			{
				for(int j = J10; j < J11; ++j)
				{
					long num = Engine.GetWaypointGridKey(i, j);
					if (WaypointGrid.TryGetValue(num, out Bucket))
					{
						foreach (GameObject obj1 in Bucket)
						{
							if(EnemyFunc.CanUseWaypoint(C, obj1))
							{
								Distance = Vector2.DistanceSquared(C.Position, obj1.Position);
								// The distance is cached on the waypoint so the insertion loop can
								// compare against entries already placed. The list stays sorted by
								// ascending squared distance, and equal distances keep their
								// arrival order.
								obj1.WaypointTempDist = Distance;
								bool found = false;
								for(int k = 0; k < ClosestWaypoints.Count; k++)
								{
									if(ClosestWaypoints[k].WaypointTempDist > Distance)
									{
										ClosestWaypoints.Insert(k, obj1);
										found = true;
										break;
									}
								}
								if(!found)
									ClosestWaypoints.Add(obj1);
							}
						}
					}
				}
			}
			
			GameObject obj;
			for(int i = 0; i < ClosestWaypoints.Count; i++)
			{
				obj = ClosestWaypoints[i];
				// The first sorted waypoint for which Raycast returns zero is taken as visible, so
				// this picks the nearest visible one.
				if(Engine.instance.Raycast(C.Position, obj.Position, C.Body, obj.Body, true) == Vector2.Zero)
				{
					C.WaypointCurrent = obj;
					break;
				}
			}
				
			//no waypoint visible? just go straight to target
			if(C.WaypointCurrent == null)
			{
				// No starting waypoint: the list stays empty and the search is retried 4 time
				// units later.
				C.NextWaypointSearch = Engine.instance.Time + 4;
				return;
			}
			
			//get waypoint closest to target
			I10 = Engine.GetWaypointGridI(Goal.X - 100);
			J10 = Engine.GetWaypointGridJ(Goal.Y - 100);
			I11 = Engine.GetWaypointGridI(Goal.X + 100) + 1;
			J11 = Engine.GetWaypointGridJ(Goal.Y + 100) + 1;
			
			ClosestWaypoints.Clear();
			float Distance2;
			
			for(int i = I10; i < I11; ++i)
			{
				for(int j = J10; j < J11; ++j)
				{
					long num = Engine.GetWaypointGridKey(i, j);
					if (WaypointGrid.TryGetValue(num, out Bucket))
					{
						foreach (GameObject obj1 in Bucket)
						{
							if(EnemyFunc.CanUseWaypoint(C, obj1))
							{
								Distance2 = Vector2.DistanceSquared(Goal, obj1.Position);
								obj1.WaypointTempDist = Distance2;
								bool found = false;
								for(int k = 0; k < ClosestWaypoints.Count; k++)
								{
									if(ClosestWaypoints[k].WaypointTempDist > Distance2)
									{
										ClosestWaypoints.Insert(k, obj1);
										found = true;
										break;
									}
								}
								if(!found)
									ClosestWaypoints.Add(obj1);
							}
						}
					}
				}
			}
				
			for(int i = 0; i < ClosestWaypoints.Count; i++)
			{
				obj = ClosestWaypoints[i];
				// This check passes null bodies, unlike the character-side check.
				if(Engine.instance.Raycast(Goal, obj.Position, null, null, true) == Vector2.Zero)
				{
					TargetWaypoint = obj;
					break;
				}
			}
			
			//trivial path
			if(TargetWaypoint == C.WaypointCurrent || TargetWaypoint == null)
			{
				C.WaypointList.Add(C.WaypointCurrent);
				C.NextWaypointSearch = Engine.instance.Time + 4;
				return;
			}
			
			//build path
			_paths.Clear();
			bool reached = false;
			bool noPath = false;
			bool exceeded = false;
			AIPath closest = null;
			
			_closed.Clear();
			int pathcount = 0;
			// The root node always comes from pool slot 0 with score 0.
			CurrentPath = _pooledPaths[pathcount];
			CurrentPath.Clear();
			pathcount++;
			
			CurrentPath.Waypoint = C.WaypointCurrent;
			
			AIPath newPath;
			_paths.Add(CurrentPath);
			
			do {
				if(CurrentPath.Waypoint.WaypointList == null)
					CurrentPath.Waypoint.WaypointList = new List<GameObject>();
				
				foreach(GameObject neighbor in CurrentPath.Waypoint.WaypointList)
				{
					if(!neighbor.PlayerWaypointClosed && EnemyFunc.CanUseWaypoint(C, neighbor))
					{
						if(pathcount >= _pooledPaths.Count)
						{
							exceeded = true;
							break;
						}
						
						newPath = _pooledPaths[pathcount];
						pathcount++;
						newPath.Clear();
						
						newPath.PreviousPath = CurrentPath;
						// Score is the parent's score plus the edge length plus twice the straight
						// distance to the goal. Example: parent 100, edge 30, 40 from goal gives
						// 100 + 30 + 80 = 210.
						newPath.Score = CurrentPath.Score + Vector2.Distance(neighbor.Position, CurrentPath.Waypoint.Position) + Vector2.Distance(neighbor.Position, Goal)*2;
						newPath.Waypoint = neighbor;
						
						_paths.Add(newPath);
						// The search stops when the target is generated, not when it is expanded.
						// The target node is then the last entry in _paths, which is where the
						// walk-back starts.
						if(neighbor == TargetWaypoint)
						{
							reached = true;
							break;
						}
					}
				}
				
				if(!reached)
				{
					// Score 0 excludes the root. The lowest-scored expanded node is kept as the
					// fallback end when the target can't be reached.
					if(CurrentPath.Score > 0)
					{
						if(closest == null || CurrentPath.Score < closest.Score)
							closest = CurrentPath;
					}
					
					_closed.Add(CurrentPath.Waypoint);
					CurrentPath.Waypoint.PlayerWaypointClosed = true;
					_paths.Remove(CurrentPath);
					LastPath = CurrentPath;
					
					CurrentPath = null;
					float bestscore = float.PositiveInfinity;
					// Linear scan for the lowest-scored open node whose waypoint isn't closed. If
					// it finds none, the search ends with no path.
					foreach(AIPath path in _paths)
					{
						if(path.Score < bestscore && !path.Waypoint.PlayerWaypointClosed)
						{
							CurrentPath = path;
							bestscore = path.Score;
						}
					}
					
					if(CurrentPath == null)
					{
						noPath = true;
					}
				}
			}while(!reached && !noPath && !exceeded);
			
			if(exceeded)
			{
				Engine.instance.AddDevConsoleText("Exceeded AI Path Limit");
			}
			
			if(noPath && closest != null)
				LastPath = closest;
			
			C.LastWaypointSearch = Engine.instance.Time;
			
			if(reached)
				LastPath = _paths[_paths.Count-1];
			
			// The closed flags live on the shared waypoint objects, so they must be cleared before
			// any later search.
			for(int i = 0; i < _closed.Count; i++)
				_closed[i].PlayerWaypointClosed = false;
			
			C.WaypointList.Clear();
			while(true)
			{
				// Inserting at the front while walking back puts the route in start-to-end order.
				C.WaypointList.Insert(0, LastPath.Waypoint);
				if(LastPath.PreviousPath == null)
				{
					break;
				}
				LastPath = LastPath.PreviousPath;
			}
			
			C.NextWaypointSearch = Engine.instance.Time + EnemyFunc.TimeToWaypoint(C);
		}
	}
}
