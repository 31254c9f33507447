/*
 * Declares the keys of the SelectedServices table inside a migration's create-table step. It sets
 * a composite primary key and four cascading foreign keys to Events, Services, ServiceOptions and
 * Registrations. The column type TColumns is generic, so lambdas cannot name its properties at
 * compile time; the two helpers instead build column-selector expression trees from property-name
 * strings at run time.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

namespace SelneRix.Data.Migrations
{
    public partial class betadbv1 : Migration
    {
        private static void SelectedServicesConstraints<TColumns>(CreateTableBuilder<TColumns> table)
        {
            // Each registration can hold a given service only once, because RegistrationId and
            // ServiceId together form the key.
            table.PrimaryKey("PK_SelectedServices", Columns<TColumns>("RegistrationId", "ServiceId"));
            table.ForeignKey(
                "FK_SelectedServices_Events_EventId",
                Column<TColumns>("EventId"),
                "Events",
                "EventId",
                onDelete: ReferentialAction.Cascade);
            table.ForeignKey(
                "FK_SelectedServices_Services_ServiceId",
                Column<TColumns>("ServiceId"),
                "Services",
                "ServiceId",
                onDelete: ReferentialAction.Cascade);
            table.ForeignKey(
                "FK_SelectedServices_ServiceOptions_ServiceOptionId",
                Column<TColumns>("ServiceOptionId"),
                "ServiceOptions",
                "ServiceOptionId",
                onDelete: ReferentialAction.Cascade);
            // The local columns and the principal columns are paired by position: EventId with
            // EventId, and RegistrationId with RegistrationId.
            table.ForeignKey(
                "FK_SelectedServices_Registrations_EventId_RegistrationId",
                Columns<TColumns>("EventId", "RegistrationId"),
                "Registrations",
                new[] { "EventId", "RegistrationId" },
                onDelete: ReferentialAction.Cascade);
        }

        private static Expression<Func<TColumns, object>> Column<TColumns>(string name)
        {
            var x = Expression.Parameter(typeof(TColumns), "x");
            // Expression.Property throws ArgumentException when name is not a property of
            // TColumns. Convert boxes value-type columns so the body matches the object return
            // type.
            var body = Expression.Convert(Expression.Property(x, name), typeof(object));
            return Expression.Lambda<Func<TColumns, object>>(body, x);
        }

        private static Expression<Func<TColumns, object>> Columns<TColumns>(string first, string second)
        {
            var x = Expression.Parameter(typeof(TColumns), "x");
            var firstColumn = Expression.Property(x, first);
            var secondColumn = Expression.Property(x, second);
            // The tuple is built from the properties' actual types so that GetConstructor finds a
            // match. For example, two int properties give Tuple<int,int>.
            var pairType = typeof(Tuple<,>).MakeGenericType(firstColumn.Type, secondColumn.Type);
            var body = Expression.New(
                pairType.GetConstructor(new[] { firstColumn.Type, secondColumn.Type }),
                firstColumn,
                secondColumn);
            // A tuple is a reference type, so no conversion to object is needed here.
            return Expression.Lambda<Func<TColumns, object>>(body, x);
        }
    }
}
