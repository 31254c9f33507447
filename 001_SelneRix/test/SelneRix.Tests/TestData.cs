/*
 * Builds test data through the factory's Db helper. Create saves one event with its route, two
 * checkpoints, services and options, and returns the tracked objects with their generated keys.
 * Register then uses those keys to add numbered registrations to that event. Because Register
 * reads keys from the fields, the TestEvent must come from Create.
 */
using System;
using System.Linq;
using SelneRix.Models;

namespace SelneRix.Tests
{
    /// <summary>An event with two checkpoints on one route, a required service and a countable one with a limited option.</summary>
    public class TestEvent
    {
        public Event Event;
        public Route Route;
        public Checkpoint Start, Finish;
        public Service Entry, Shirt;
        public ServiceOption EntryOption, ShirtM, ShirtL;

        /// <summary>
        /// This is only meaningful after Create's save has assigned EventId.
        /// </summary>
        public int Id => Event.EventId;

        /// <summary>
        /// Event, route, checkpoints, services and options are all added in one save, wired
        /// together through navigation properties. Any administrators given are stored as user ids
        /// on the event.
        /// </summary>
        public static TestEvent Create(SelneRixFactory factory, string name = "Pochod", params string[] administrators) => factory.Db(context =>
        {
            var data = new TestEvent();
            data.Event = new Event { Name = name, Start = new DateTime(2027, 5, 1, 8, 0, 0), End = new DateTime(2027, 5, 1, 20, 0, 0), Type = Event.EventType.Walk };
            foreach (var administrator in administrators)
            {
                data.Event.Administrators.Add(new EventAdministrator { UserId = administrator });
            }
            data.Start = new Checkpoint { Name = "Start", Event = data.Event };
            data.Finish = new Checkpoint { Name = "Cíl", Event = data.Event };
            data.Route = new Route { Name = "Trasa 25", Length = 25, Event = data.Event };
            // Order sets the route's sequence: Start first, Finish second.
            data.Route.RouteCheckpoints.Add(new RouteCheckpoint { Order = 1, Checkpoint = data.Start });
            data.Route.RouteCheckpoints.Add(new RouteCheckpoint { Order = 2, Checkpoint = data.Finish });
            data.Entry = new Service { Name = "Startovné", Required = true, Event = data.Event };
            data.EntryOption = new ServiceOption { Name = "Základní", Price = 50, Service = data.Entry };
            data.Shirt = new Service { Name = "Tričko", Countable = true, Event = data.Event };
            // Only the M shirt has a capacity, of two; L has none set.
            data.ShirtM = new ServiceOption { Name = "M", Price = 200, Capacity = 2, Service = data.Shirt };
            data.ShirtL = new ServiceOption { Name = "L", Price = 250, Service = data.Shirt };
            // RouteCheckpoints and Administrators are not listed here; they are reached through
            // the navigations of the added Route and Event.
            context.AddRange(data.Event, data.Start, data.Finish, data.Route, data.Entry, data.EntryOption, data.Shirt, data.ShirtM, data.ShirtL);
            return data;
        });

        /// <summary>A registration with the entry service and, when shirts is above zero, that many M shirts.</summary>
        public Registration Register(SelneRixFactory factory, string name, int shirts = 0) => factory.Db(context =>
        {
            // RegistrationId counts per event: it is the event's highest id plus one, or 1 when
            // there are none yet. For example, with ids 1 and 2 present, next is 3. The same
            // number feeds Phone and RegistrationDate.
            var next = (context.Registrations.Where(p => p.EventId == Id).Max(p => (int?)p.RegistrationId) ?? 0) + 1;
            var registration = new Registration
            {
                EventId = Id, RegistrationId = next, Name = name, Surname = "Novák", Email = name.ToLower() + "@example.com",
                IdentificationNumber = "ID-" + name, Phone = "777000" + next, RouteId = Route.RouteId, RegistrationDate = new DateTime(2027, 1, next)
            };
            // Every registration gets exactly one entry option, which is the required service.
            registration.SelectedServices.Add(new SelectedService { ServiceId = Entry.ServiceId, ServiceOptionId = EntryOption.ServiceOptionId, Count = 1, EventId = Id });
            if (shirts > 0)
            {
                registration.SelectedServices.Add(new SelectedService { ServiceId = Shirt.ServiceId, ServiceOptionId = ShirtM.ServiceOptionId, Count = shirts, EventId = Id });
            }
            context.Registrations.Add(registration);
            return registration;
        });
    }
}
