/*
 * Database record with its owning workspace and tables. Both default to new empty instances, so
 * neither is null after construction.
 */
using System;
using System.Collections.Generic;

namespace Baserow.Net.Models;

public class BaserowDatabase
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Order { get; set; }
    public DateTime CreatedOn { get; set; }
    public BaserowWorkspace Workspace { get; set; } = new BaserowWorkspace();
    public List<BaserowTable> Tables { get; set; } = new List<BaserowTable>();
}
