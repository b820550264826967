using System.Collections.Generic;
using Microsoft.Xna.Framework;
using XnaUtils;

namespace PhysicsManagement
{
	public class PhysicsManager: SharedResource
	{
		public IPhysicsEventReceiver LastPicked
		{
			get {return m_lastPicked;}
		}

		//This volume is copied into the dictionary, for faster search
		public void AddPhysicsVolumeTS(PhysicsVolume p_volume)
		{
			using(WriterLock)
			{
				System.Diagnostics.Debug.Assert(p_volume != null);
				if(!m_volumes.ContainsKey(p_volume))
				{
					m_volumes.Add(p_volume, p_volume);
				}
			}
		}

		//Removes the volume from the manager
		public void RemovePhysicsVolumeTS(PhysicsVolume p_volume)
		{
			using(WriterLock)
			{
				if(m_volumes.ContainsKey(p_volume))
				{
					m_volumes.Remove(p_volume);
				}
			}
		}

		//Passes the last known camera values on to the given volume
		public void RefreshCamPos(PhysicsVolume p_vol)
		{
			p_vol.OnCameraMoved(ref m_lastCamViewTr, ref m_lastEyePos, ref m_lastCamViewNoShiftInverse);
		}

		//Queries if a PhysicsVolume is in the manager
		public bool Contains(PhysicsVolume p_vol)
		{
			return m_volumes.ContainsKey(p_vol);
		}

		//Asks the manager, which volume was picked with the given ray. All registered PhysicsVolumes
		//are heeded for that. Whenever a ray intersects with a PhysicsVolume, the match with the closest distance
		//to the ray start is kept
		public PhysicsVolume PickedVolume(Vector3 p_rayStart, Vector3 p_rayDir, out float p_dist, out PhysicsVolume p_pickedWithFF, out Vector3 p_pickPointFF, out float p_ffDist)
		{
				Vector3 pos, ffpos = new Vector3(0);
				PhysicsVolume ret = null, retFF = null;
				p_pickedWithFF = null;
				p_pickPointFF = new Vector3(0);
				p_ffDist = float.MaxValue;
				p_dist = 0;

				float dist;
				using(ReaderLock)
				{
					foreach(KeyValuePair<PhysicsVolume, PhysicsVolume> pair in m_volumes)
					{
						if(pair.Value.IsIntersecting(p_rayStart, p_rayDir, out pos))
						{
							//If the distance of this match is smaller than the old match, keep it
							if(ret == null)
							{
								p_dist = (pos - p_rayStart).Length();
								ret = pair.Value;
							}
							else
							{
								dist = (pos - p_rayStart).Length();
								if(dist < p_dist)
								{
									p_dist = dist;
									ret = pair.Value;
								}
							}

							//for forcefield events
							if(pair.Value.EventReceiver == null || !pair.Value.EventReceiver.HasForceField())
							{
								continue;
							}

							//If the distance of this match is smaller than the old match, keep it
							if(retFF == null)
							{
								p_ffDist = (pos - p_rayStart).Length();
								ffpos = pos;
								retFF = pair.Value;
							}
							else
							{
								dist = (pos - p_rayStart).Length();
								if(dist < p_ffDist)
								{
									p_ffDist = dist;
									ffpos = pos;
									retFF = pair.Value;
								}
							}
						}
					}

				}

				if(retFF != null)
				{
					p_pickedWithFF = retFF;
					p_pickPointFF = ffpos;
				}
				
				if(ret != null) m_lastPicked = ret.EventReceiver;
				
				return ret;
		}

		private Dictionary<PhysicsVolume, PhysicsVolume> m_volumes = new Dictionary<PhysicsVolume, PhysicsVolume>();

		//camera values, passed on by RefreshCamPos()
		private Matrix m_lastCamViewNoShiftInverse;
		private Matrix m_lastCamViewTr = Matrix.Identity;
		private Vector3 m_lastEyePos = new Vector3(0);
		private Vector3 m_lastTargetPos = new Vector3(0);

		private IPhysicsEventReceiver m_lastPicked = null;
	}
}
