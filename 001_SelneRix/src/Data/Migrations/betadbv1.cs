using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SelneRix.Data;

namespace SelneRix.Data.Migrations
{
    [DbContext(typeof(SelneRixDbContext))]
    [Migration("20170505183916_betadbv1")]
    public partial class betadbv1 : Migration
    {
    }
}
