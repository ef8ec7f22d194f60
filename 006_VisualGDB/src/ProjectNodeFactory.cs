/// <summary>
/// Maps each model item to its tree node. Static-library build targets, component groups, test
/// entries, the partition table and individual partitions get dedicated nodes; every other item
/// goes to the base factory.
/// </summary>
class ProjectNodeFactory : ItemViewFactory
{
	public override IProjectNode2 CreateView(ProjectBase defaults, BuildRequest3 item)
	{
		EspIdfCMakeSubsystem subsystem = (EspIdfCMakeSubsystem)defaults;
		ProjectModel.BuildTarget target = item as ProjectModel.BuildTarget;

		if (target != null)
		{
			if (target.Info.type == "STATIC_LIBRARY")
				return new StaticLibraryItem(subsystem, target, false);
			return base.CreateView(defaults, item);
		}

		if (item is CMakeComponentDescription group)
			return new ComponentGroupNode(subsystem, group);

		if (item is TestsEntry tests)
			return new UnitTestNode(subsystem, tests);

		if (item is PartitionTableInfo table)
			return subsystem.CreateFileWatcher(table);

		if (item is PartitionTable.PartitionBase partition)
		{
			ProjectSelection selection;
			// This choice must agree with the IsFreeSlot overrides, or the node's MatchesSource
			// rejects the entry.
			if (partition.Csv.Name != null && subsystem.ProjectModel != null && subsystem.ProjectModel.SpiffsImages.TryGetValue(partition.Csv.Name, out selection))
				return new SpiffsPartitionItem(subsystem, partition);
			return new PartitionItem(subsystem, partition, false);
		}

		return base.CreateView(defaults, item);
	}
}
