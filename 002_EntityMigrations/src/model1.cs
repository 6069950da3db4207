#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Entity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite;
using Model;

#nullable disable

namespace Entity.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DataContext))]
    [Migration("20230702115330_model1")]
    public partial class model1 : Migration
 {
 
    }
}
