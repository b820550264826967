/*
 * Declares a medium-speed entity task with a fixed description and no Execute override, so it runs
 * EntityTask's own behaviour.
 */
namespace SphereBrowser
{
    class TagUpdateTask:EntityTask
    {
        public TagUpdateTask(Entity p_entity)
            : base(p_entity)
        { 
        
        }

        public override string Description
        {
            get { return "TagUpdateTask"; }
        }

        public override TaskSpeedCategory SpeedCategory
        {
            get { return TaskSpeedCategory.Medium; }
        }
    }
}
