namespace SydaRio.FdtContainer.DbAdapter
{
    using System;

    /// <summary>
    /// Value object representing the name and the ID of a project.
    /// </summary>
    internal class ProjectIdentity
    {
        public ProjectIdentity(string name, Guid id)
        {
            Name = name;
            Id = id;
        }

        public ProjectIdentity(string name)
        {
            Name = name;
            Id = Guid.NewGuid();
        }

        public string Name { get; private set; }

        public Guid Id { get; private set; }
    }
}
