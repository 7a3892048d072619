/*
 * Exercises the generic repository from IUnitOfWork on a program started fresh for each test, with
 * each unit of work taken from its own DI scope. One test shows that the tracked view returned by
 * GetAll includes an inserted but unsaved entity. The other adds, attaches and updates entities in
 * one scope, saves, and checks the results from a second scope.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Tests.Support;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Dal;

/// <summary>
/// The repository behaviours the one-time jobs rest on, on the started program's database
/// </summary>
[Collection(ProgramCollection.Name)]
public class RepositoryTests : IAsyncLifetime
{
	private TestProgram _program;

	public async Task InitializeAsync() => _program = await TestProgram.StartAsync();

	public async Task DisposeAsync() => await _program.DisposeAsync();

	[Fact]
	public void LocalViewHoldsStoredAndAddedEntities()
	{
		using var scope = _program.CreateScope();
		var repo = scope.ServiceProvider.GetRequiredService<IUnitOfWork>().GetRepository<Tag>();
		repo.Insert(new Tag { Name = "not saved yet" });

		// With these arguments GetAll returns the tracked view: it holds the unsaved tag, while
		// Count() counts only saved rows, hence the expected +1.
		var tags = repo.GetAll(true, null, true);

		Assert.Contains(tags, t => t.Name == "not saved yet");
		Assert.Equal(repo.Count() + 1, tags.Count);
	}

	[Fact]
	public void LooseEntitiesAddedUpdatedAndAddedGroupReferencedBeforeSave()
	{
		using (var scope = _program.CreateScope())
		{
			var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
			var tags = unitOfWork.GetRepository<Tag>();
			tags.AddRange(new Tag { Name = "a" }, new Tag { Name = "b" });
			var groups = unitOfWork.GetRepository<DeviceSettingsGroup>();
			var parent = groups.Find(g => g.Type == DeviceSettingsGroupType.Security, include: q => q.Include(g => g.ChildGroups));
			var group = new DeviceSettingsGroup { Type = DeviceSettingsGroupType.PeripheralControl_Command11, RequiredFWVersion = "9.99" };
			// The new group goes into the parent's ChildGroups loaded by the Include and is also
			// attached as Added, so SaveChanges inserts it with its parent link.
			parent.ChildGroups.Add(group);
			groups.Attach(group, EntityState.Added);
			var cb1 = unitOfWork.GetRepository<DeviceType>().Find(t => t.Type == "CB1");
			// The join row needs the group's key before anything is saved, so it takes the
			// temporary id the repository assigned.
			group.SupportedDeviceTypes = [new DeviceSettingsGroupDeviceType { GroupId = groups.GetTemporaryId(group), TypeId = cb1.Id }];
			unitOfWork.SaveChanges();
		}

		using (var scope = _program.CreateScope())
		{
			var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
			var tags = unitOfWork.GetRepository<Tag>();
			// Loaded untracked and then edited: InsertOrUpdate must update this existing row,
			// while the new tag "c", which has no key, must be inserted.
			var a = tags.Find(t => t.Name == "a", disableChangeTracking: true);
			a.Name = "a2";
			tags.InsertOrUpdate(a);
			tags.InsertOrUpdate(new Tag { Name = "c" });
			unitOfWork.SaveChanges();
			// "b" was saved in the first scope, and "a" was renamed to "a2" in this one.
			Assert.Equal(["a2", "b", "c"], tags.GetAll().Select(t => t.Name).Order());

			var group = unitOfWork.GetRepository<DeviceSettingsGroup>().Find(g => g.RequiredFWVersion == "9.99", include: q => q.Include(g => g.Parent).Include(g => g.SupportedDeviceTypes));
			Assert.Equal(DeviceSettingsGroupType.Security, group.Parent.Type);
			Assert.Single(group.SupportedDeviceTypes);
		}
	}
}
