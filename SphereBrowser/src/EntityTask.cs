/*
 * Background work units for sphere entities, plus a single-slot executer that runs them. The
 * executer's thread checks its slot every 100 ms, runs the task and its TaskFinished callback,
 * logs exceptions, and clears the slot only if it still holds that same task. Each task holds its
 * entity, a Finish flag that loops check to stop early, and a priority that defaults to distance
 * divided by entity size. The subclasses change the camera's field of view, fill the clipboard
 * sphere from paths, fetch popular tags for a shortcut, download and store Delicious links, and
 * rebuild the Delicious sphere from those links filtered by tag.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Xna.Framework;
using PhysicsManagement;
using XnaUtils;

namespace SphereBrowser
{
	internal class EntityTaskExecuter
	{
		public EntityTaskExecuter()
		{
			// Being a background thread, it does not keep the process alive, and it starts as soon
			// as the executer is constructed.
			System.Threading.Thread T = new System.Threading.Thread( new System.Threading.ThreadStart( ExecuterFunction ) );
			T.Name = "EntityTaskExecuter";
			T.IsBackground = true;
			T.Start();
		}

		internal EntityTask CurrentTask 
		{
			get { return m_task; }
			set { m_task = value; }
		}


		private void ExecuterFunction()
		{
			while( m_bKeepRunning )
			{
			    // Because the slot is polled, a newly assigned task can wait up to 100 ms before
			    // it starts.
			    System.Threading.Thread.Sleep(100);
				// The slot is read once, so the same object is run, reported and compared even if
				// CurrentTask is replaced meanwhile.
				EntityTask task = m_task;
				if( task == null )
					continue;
				try
				{
					task.Execute();
					// TaskFinished runs only when Execute returns normally; an exception skips it.
					if( task.TaskFinished != null )
						task.TaskFinished(task);
				}
				catch( Exception e )
				{
					Trace.WriteLine( "EntityTaskExecuter: " + task.Description + " raised an exception" );
					Trace.WriteLine( e.StackTrace );
					Trace.Flush();
				}
				// a task given meanwhile stays to be run
				System.Threading.Interlocked.CompareExchange( ref m_task, null, task );
			}
		}

		internal void NotifyToStop()
		{
			// The flag is checked only between iterations, so a running task completes first.
			m_bKeepRunning = false;
		}

		private EntityTask m_task = null;
		private bool m_bKeepRunning = true;
	}

	internal abstract class EntityTask
	{
		protected Entity m_entity;
		protected bool m_finish = false;
		protected TaskFinishedDelegate m_taskFinished = null;
		public abstract string Description{ get; }
		public abstract TaskSpeedCategory SpeedCategory{ get; }

		public delegate void TaskFinishedDelegate( EntityTask p_task );

		public bool Finish
		{
			get { return m_finish; }
			set { m_finish = value; }
		}

		public TaskFinishedDelegate TaskFinished
		{
			get { return m_taskFinished; }
			set { m_taskFinished = value; }
		}

		public EntityTask( Entity p_entity )
		{
			m_entity = p_entity;
		}

		public virtual float Priority( ref Microsoft.Xna.Framework.Vector3 p_pos )
		{
			// Distance in multiples of the entity's estimated size. Worked: 500 units from an
			// entity of size 50 gives 10.
			float times = (m_entity.Pos - p_pos).Length()/m_entity.EstimatedSize;
			return times;
		}
		public virtual void Execute()
		{
		}

		public Entity Entity
		{
			get { return m_entity; }
		}

		public virtual bool RunSeparately
		{
			get { return false; }
		}

		public virtual long Hold
		{
			get { return 0; }
		}

	}

	internal class CameraFOVChangeTask : EntityTask
	{
		public CameraFOVChangeTask( Entity p_entity ) : base( p_entity )
		{
		}
		public override TaskSpeedCategory SpeedCategory
		{
			get{ return TaskSpeedCategory.Instant; }
		}

		public override string Description
		{
			get{ return "CameraFOVChangeTask"; }
		}
		public override float Priority( ref Microsoft.Xna.Framework.Vector3 p_pos )
		{
			// A constant -1 regardless of position, lower than any value the base distance ratio
			// produces.
			return -1;
		}
		public override void Execute()
		{
			DirEntity de = m_entity as DirEntity;
			if( de != null )
			{
				de.SetCamFOV();
			}
		}
	}

	internal class ClipboardAddTask : EntityTask
	{
		public ClipboardAddTask( Entity p_entity, PickData p_pickdata, CameraForceFieldData p_camdata, System.Collections.Generic.List<string> p_pathList ) 
			: base( p_entity )
		{
			m_pickdata = p_pickdata;
			m_camdata = p_camdata;
			m_pathList = p_pathList;
		}
		public override string Description
		{
			get{ return "ClipboardAddTask"; }
		}

		public override TaskSpeedCategory SpeedCategory
		{
			get{ return TaskSpeedCategory.Slow; }
		}

		public override float Priority( ref Microsoft.Xna.Framework.Vector3 p_pos )
		{
			// A constant 0, independent of where the entity or the camera is.
			return 0.0f;
		}

		private void AddOne( int p_num, int p_numAll, bool p_bFile, string p_Path  )
		{
			Trace.WriteLine("AddOne:"+p_num+"/"+p_numAll);
			// An index at or past the total is ignored.
			if( p_num >= p_numAll )
				return;
			Entity newEntity;
			// The count passed to the force-field link is raised to the layout's minimum, so a few
			// entries are spaced as if there were that many. Worked: 3 paths with a minimum of 8
			// use 8.
			int numAll = p_numAll < m_layoutStrategy.MinElem() ? m_layoutStrategy.MinElem() : p_numAll;
			if( p_bFile )
			{
 				newEntity = new FileEntity(m_entity,"$$$"+p_Path);
				// The chain is built inside out: parent transform, then the shared rotation, then
				// this child's layout slot, then the camera force field. Each link wraps the
				// previous one.
				ITransformationLink childTransformation = new ParentEntityTransformation(m_entity);
				childTransformation = new RotationLink( childTransformation, m_entity.RotationMatrix );
				childTransformation = new LayoutLink(childTransformation, newEntity, m_layoutStrategy );
				childTransformation = new CameraForceFieldLink( childTransformation, m_camdata, m_entity.PhysicsVolume, numAll, true );
				// The child's index in the path list becomes its rank; DirEntity reads rows from
				// layout strategies by rank through GetRow.
				newEntity.SortingRank = p_num;
				(newEntity as FileEntity).CreatePhysicsVolumeAndSetTransform(0.75f, 1.0f, childTransformation);
				// The chain's untransformed result becomes the starting transform.
				newEntity.Tr = newEntity.PhysicsVolume.getTr(TransformationRequestType.NoTransformation);
				newEntity.IsReferenceEntity = true;
			}
			else
			{
				// DirEntity trims the leading '$' characters, so the prefixed path still names the
				// real directory.
				newEntity = new DirEntity(m_entity, "$$$"+p_Path,1,true);
				ITransformationLink childTransformation = new ParentEntityTransformation(m_entity);
				childTransformation = new RotationLink(childTransformation,m_entity.RotationMatrix);
				childTransformation = new LayoutLink(childTransformation, newEntity, m_layoutStrategy );
				childTransformation = new CameraForceFieldLink( childTransformation, m_camdata, m_entity.PhysicsVolume, numAll, false );
				newEntity.SortingRank = p_num;
				(newEntity as DirEntity).CreatePhysicsVolumeAndSetTransform(1.0f, childTransformation);
				newEntity.Tr = newEntity.PhysicsVolume.getTr(TransformationRequestType.NoTransformation);
				newEntity.IsReferenceEntity = true;
			}
			// The entity joins the manager only after its transform is set.
			m_entity.EntityManager.AddEntityTS(newEntity);

		}

		public override void Execute()
		{
			try
			{
				DirEntity dirEntity = m_entity as DirEntity;
				System.Collections.Generic.List<Entity> entries = new System.Collections.Generic.List<Entity>();

				using( m_entity.EntityManager.WriterLock )
				{
					// Old children are removed under the manager's writer lock before any check,
					// so a null or empty list leaves the sphere empty.
					m_entity.DeleteChildrenTS(false);
				}

				if( m_pathList == null || m_pathList.Count == 0 )
					return;

				// A fixed turn of -0.5 radians about Y, shared by every child through its
				// RotationLink.
				m_entity.RotationMatrix.Tr = Matrix.CreateRotationY(-0.5f);

				// The layout is sized for the whole list before any child is placed.
				m_layoutStrategy.SetEntityCount(m_pathList.Count);

				for( int i = 0; i < m_pathList.Count; i++ )
				{
					// Finish is checked for each entry; stopping keeps the children added so far.
					if( m_finish )
						return;
					String n = System.IO.Path.GetFileName( m_pathList[i] );
					// Anything that is not an existing directory, including a missing path, is
					// added as a file.
					AddOne(i,m_pathList.Count,!Directory.Exists(m_pathList[i]),m_pathList[i]);
				}
			}
			catch( Exception )
			{
				// Any exception in the loop ends the batch after this log line, and the children
				// already added remain.
				Trace.WriteLine(m_entity.URL+":  di.GetFileSystemInfos() failed: cannot be parsed in PathSearchTask.Execute");
			}
		}

		PickData m_pickdata;
		CameraForceFieldData m_camdata;
		System.Collections.Generic.List<string> m_pathList;

		/// <summary>
		/// Each clipboard task gets its own layout instance.
		/// </summary>
		ILayoutStrategy m_layoutStrategy = new DynamicSpiralLayout();
		
		static private System.Random g_rnd = new System.Random();
	}



	internal class CommonTagExtractTask : EntityTask
	{
		public CommonTagExtractTask( Entity p_entity, bool p_bLast) : base( p_entity )
		{
			// The entity's file is read in INI format, and the target address comes from the URL
			// key of the InternetShortcut section.
			XnaUtils.IniFile ini = new IniFile(p_entity.URL);
			m_url = ini.IniReadValue("InternetShortcut","URL");
			m_bLast = p_bLast;
		}
		public string Url
		{
			get{ return m_url; }
		}
		public System.Collections.Generic.List<string> Tags
		{
			get{ return m_tags; }
		}
		public System.Collections.Generic.List<int> Numbers
		{
			get{ return m_numbers; }
		}
		public bool BLast
		{
			get{ return m_bLast; }
		}

		static public bool BExecute
		{
			set{ m_bExecute = value; }
		}

		public override string Description
		{
			get{ return "CommonTagExtractTask"; }
		}

		public override TaskSpeedCategory SpeedCategory
		{
			get{ return TaskSpeedCategory.SlowAndCanHang; }
		}

		public override void Execute()
		{
			// The static flag is shared by all instances. When the fetch returns false, later
			// tasks skip fetching until a task flagged last sets the flag back to true.
			if( m_bExecute )
				m_bExecute =  XnaUtils.HTMLUtils.PopularTagsForUrl(m_url, m_tags, m_numbers);
			if( m_bLast )
				m_bExecute = true;
		}

		public override float Priority( ref Microsoft.Xna.Framework.Vector3 p_pos )
		{
			float times = (m_entity.Pos - p_pos).Length()/m_entity.EstimatedSize;
			// Twice the base ratio, so this task ranks as if it were twice as far away.
			return times*2.0f;
		}

		static private bool m_bExecute = true;
		private string m_url;
		private System.Collections.Generic.List<string> m_tags = new System.Collections.Generic.List<string>();
		private System.Collections.Generic.List<int> m_numbers = new System.Collections.Generic.List<int>();
		private bool m_bLast;
	}
	
	internal class DeliciousLoadTask : EntityTask
	{
		public DeliciousLoadTask( DeliciousEntity p_entity, bool p_force ) : base( p_entity )
		{
			m_force = p_force;
		}
		public override string Description
		{
			get{ return "DeliciousLoadTask"; }
		}
		
		public override TaskSpeedCategory SpeedCategory
		{
			get{ return TaskSpeedCategory.SlowAndCanHang; }
		}
		
		public override void Execute()
		{
			string login = XnaSphereBrowser.Properties.Settings.Default.DeliciousLogin;
			string password = XnaSphereBrowser.Properties.Settings.Default.DeliciousPassword;
			// An empty or whitespace-only login ends the task without changing the entity.
			if( string.IsNullOrEmpty(login.Trim()) )
				return;
			string message;
			// The static option, which is false, is passed into HTMLUtils before the update call.
			HTMLUtils.UseAsynchronous = m_useAsynchronous;
			HTMLUtils.DeliciousLinksUpdater(login, password, 10000, m_force, out message);
			if( message.Length > 0 && m_force ) // a load the user asked for tells why it failed; the one on display stays quiet
				Main.MessageBoxDialog.Show("SphereBrowser", message, Main.MessageBoxDialog.IconType.Exclamation);

			System.Collections.Generic.List<DeliciousLink> links = new System.Collections.Generic.List<DeliciousLink>();
			System.Collections.Generic.List<string> tags = new System.Collections.Generic.List<string>();
			HTMLUtils.DeliciousLinkLoader(login, links, tags); // none loaded: the sphere is emptied
			// Links are saved in a per-login folder in the temp directory; DeliciousRefreshTask
			// builds the same path to name its file children.
			string path = System.IO.Path.Combine( System.IO.Path.GetTempPath(), "delicious_"+login );
			Directory.CreateDirectory(path);
			HTMLUtils.SaveDeliciousLinks(path, links);

			DeliciousEntity delEntity = m_entity as DeliciousEntity;
			// Tags are set before Links, and each setter takes the entity's writer lock
			// separately.
			delEntity.Tags = tags;
			delEntity.Links = links;
			// A refresh with an empty filter list follows, and an empty filter passes every link.
			m_entity.EntityManager.TaskManagerPool.AddTask(new DeliciousRefreshTask( delEntity, new System.Collections.Generic.List<string>(), 
				XnaSphereBrowser.Properties.Settings.Default.TagsLogicalAnd ));
		}
		private static bool m_useAsynchronous = false;
		private bool m_force;
	}
	
	internal class DeliciousRefreshTask : EntityTask
	{
		private DeliciousEntity m_delEntity;
		private System.Collections.Generic.List<string> m_filteredList;
		private ILayoutStrategy m_layoutStrategy;
		private bool m_and;

		public DeliciousRefreshTask( Entity p_entity, System.Collections.Generic.List<string> p_filteredList, bool p_and )
			: base( p_entity )
		{
			m_delEntity = (p_entity as DeliciousEntity);
			m_filteredList = p_filteredList;
			m_and = p_and;
			// Filter tags are lowercased in place, so the caller's list is changed too.
			for( int i = 0; i < m_filteredList.Count; i++  )
				m_filteredList[i] = m_filteredList[i].ToLower();
		}
		public override string Description
		{
			get{ return "DeliciousRefreshTask"; }
		}
		public override TaskSpeedCategory SpeedCategory
		{
			get{ return TaskSpeedCategory.Medium; }
		}

		private bool IsFiltering( string p_linkTags )
		{
			// With m_and set, every filter tag must appear; otherwise one is enough.
			if( m_and )
				return ContainsAllTags(p_linkTags);
			else
				return ContainsAnyTag( p_linkTags );
		}

		private bool ContainsAllTags( string p_linkTags )
		{
			if( m_filteredList.Count == 0 )
				return true;
			for( int i = 0; i < m_filteredList.Count; i++ )
			{
				// Matching is a substring search on the lowercased tag string, so the filter "net"
				// also matches a link tagged "dotnet".
				if( !p_linkTags.Contains( m_filteredList[i] ) )
					return false;
			}
			return true;
		}
		
		private bool ContainsAnyTag( string p_linkTags )
		{
			if( m_filteredList.Count == 0 )
				return true;
			for( int i = 0; i < m_filteredList.Count; i++ )
			{
				if( p_linkTags.Contains( m_filteredList[i] ) )
					return true;
			}
			return false;
		}


		public override void Execute()
		{
			string name = XnaSphereBrowser.Properties.Settings.Default.DeliciousLogin;
			string nameurl = "delicious_"+name;
			
			string path = System.IO.Path.Combine( System.IO.Path.GetTempPath(), nameurl );
			// Under the manager lock the entity is cleared of children, label text and its scene
			// label. Its URL is then pointed at the current login's temp folder.
			using( m_entity.EntityManager.WriterLock )
			{
				m_delEntity.DeleteChildrenTS(false);
				m_delEntity.LabelText = "";
				m_delEntity.Undisplay();
				m_entity.EntityManager.SceneManager.RemoveLabel(m_delEntity.URL);
				m_delEntity.URL = path;
				m_delEntity.IsLabelVisible = false;
			}
			System.Collections.Generic.List<DeliciousLink> allLinks = m_delEntity.Links;
			System.Collections.Generic.List<DeliciousLink> filteredDeliciousLinks = new System.Collections.Generic.List<DeliciousLink>();

			// This check comes after the clearing, so a blank login or no loaded links leaves an
			// empty sphere.
			if( string.IsNullOrEmpty(name.Trim()) || allLinks == null )
				return;
			DirEntity dirEntity = m_entity as DirEntity;
			TransformationHolder baseTransformation = new SharedTransformation(Matrix.Identity);
			// A new identity rotation that every child shares through its RotationLink.
			m_entity.RotationMatrix = baseTransformation;
			int cnt = 0;
			for( int i = 0; i < allLinks.Count; i++  )
			{
				if( IsFiltering(allLinks[i].m_tag.ToLower()) )
				{
					filteredDeliciousLinks.Add(allLinks[i]);
					cnt++;
					string linkname = (System.IO.Path.Combine( path, allLinks[i].m_name ));
					// The new entity is not kept in a variable here; it is reached again below
					// through the parent's children copy.
					Entity newEntity = new FileEntity(m_entity, linkname);
					// The rank is the index in the full link list, so filtered ranks can have gaps
					// until the sorting step below.
					newEntity.SortingRank = i;
				}
			}
			m_layoutStrategy = new DynamicSpiralLayout();
			// The layout is sized by the number of matching links.
			m_layoutStrategy.SetEntityCount(cnt);
			
			int maxchildsize = 75;
			dirEntity.SortingStrategy = SortingStrategyHolder.AlphabeticalSortingStrategy;
			// Ranks are then assigned to the children by the alphabetical strategy.
			dirEntity.SortingStrategy.SetChildrenSortingRanks( dirEntity );
			CameraForceFieldData camdata = m_entity.EntityManager.CameraForceFieldData;
			ActiveFolderContainer acf = m_entity.EntityManager.ActiveFolderContainer;
			Entity mainEntity = m_entity.EntityManager.MainEntity;
			Entity [] newChildren = dirEntity.ChildrenCopyTS;
			foreach( Entity childOfParent in newChildren )
			{
				Entity subentity = childOfParent;
				ITransformationLink childTransformation = new ParentEntityTransformation(m_entity);
				childTransformation = new RotationLink(childTransformation,m_entity.RotationMatrix);
				// Only file children get a physics volume. Their chain adds a hyperbolic shift
				// relative to the main entity before the camera force field, which uses a fixed
				// size of 75.
				if( subentity is FileEntity )
				{
					FileEntity fsubentity = subentity as FileEntity;
					Debug.Assert( fsubentity != null );
					childTransformation = new LayoutLink(childTransformation, fsubentity, m_layoutStrategy );
					childTransformation = new HyperbolicShiftedLink( childTransformation, camdata, 
						m_entity.PhysicsVolume, mainEntity.PhysicsVolume, 1.0f, m_entity.PhysicsVolume.HypParam, acf, 60.0f );
					childTransformation = new CameraForceFieldLink( childTransformation, camdata, m_entity.PhysicsVolume, maxchildsize, true );
					fsubentity.CreatePhysicsVolumeAndSetTransform(0.75f, 1.0f, childTransformation);
				}
			}
			// A second pass reads each transform and registers the entity, after every child has
			// its volume.
			foreach( Entity childOfParent in newChildren )
			{
				Entity subentity = childOfParent;
				subentity.Tr = subentity.PhysicsVolume.getTr(TransformationRequestType.NoTransformation);
				dirEntity.EntityManager.AddEntityTS( subentity );
			}

			// The search database is rebuilt from every loaded link, not only the filtered ones.
			// Links with an empty description or address are skipped.
			m_entity.EntityManager.ClearMyDeliciousDb();
			foreach( DeliciousLink allLink in allLinks)
			{
				if( allLink.m_desc.Length > 0 && allLink.href.Length > 0 )
					m_entity.EntityManager.AddToMyDeliciousDb( System.IO.Path.Combine( path, allLink.m_name ), allLink.m_desc, allLink.m_tag );
			}
		}
	}
}
