    /// <summary>
    /// Get-or-create accessors, each returning the annotation of one type attached to an owner. On
    /// the first call each creates a new annotation and attaches it, so later calls get the same
    /// instance. Each first checks the owner through ArgumentChecks.zwa, then reads the annotation
    /// with abqo and, when that gives null, stores a new one with abqp. A Route is attached this
    /// way to both Context and adu owners, as separate annotations on separate objects.
    /// </summary>
    internal static class ContextExtensions
    {
        /// <summary>
        /// Repeated calls on the same owner return the same SettingsBuilder, so a change made
        /// through one call is seen by the next.
        /// </summary>
        public static SettingsBuilder GetOrCreateBwx(this uh owner)
        {
            ArgumentChecks.zwa<uh>(owner, ResourceLookup.con(-925751502));
            SettingsBuilder annotation = owner.abqo<SettingsBuilder>();
            if (annotation == null)
            {
                annotation = new SettingsBuilder();
                owner.abqp<SettingsBuilder>(annotation);
            }
            return annotation;
        }

        public static SettingsWriter GetOrCreateGy(this cey owner)
        {
            ArgumentChecks.zwa<cey>(owner, ResourceLookup.con(-925751482));
            SettingsWriter annotation = owner.abqo<SettingsWriter>();
            if (annotation == null)
            {
                annotation = new SettingsWriter();
                owner.abqp<SettingsWriter>(annotation);
            }
            return annotation;
        }

        public static Route GetOrCreateAwp(this Context owner)
        {
            ArgumentChecks.zwa<Context>(owner, ResourceLookup.con(-925751479));
            Route annotation = owner.abqo<Route>();
            if (annotation == null)
            {
                annotation = new Route();
                owner.abqp<Route>(annotation);
            }
            return annotation;
        }

        public static azx GetOrCreateAzx(this tm owner)
        {
            ArgumentChecks.zwa<tm>(owner, ResourceLookup.con(-925751450));
            azx annotation = owner.abqo<azx>();
            if (annotation == null)
            {
                annotation = new azx();
                owner.abqp<azx>(annotation);
            }
            return annotation;
        }

        public static nu GetOrCreateNu(this acy owner)
        {
            ArgumentChecks.zwa<acy>(owner, ResourceLookup.con(-925751434));
            nu annotation = owner.abqo<nu>();
            if (annotation == null)
            {
                annotation = new nu();
                owner.abqp<nu>(annotation);
            }
            return annotation;
        }

        public static Route GetOrCreateAwpFromAdu(this adu owner)
        {
            ArgumentChecks.zwa<adu>(owner, ResourceLookup.con(-925751673));
            Route annotation = owner.abqo<Route>();
            if (annotation == null)
            {
                annotation = new Route();
                owner.abqp<Route>(annotation);
            }
            return annotation;
        }
    }
