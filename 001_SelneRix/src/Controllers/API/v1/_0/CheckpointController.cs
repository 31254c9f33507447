/*
 * Records and reports passes of registrations through an event's checkpoints over HTTP. Single and
 * batch POSTs both go through RegisterPass. It validates the request, finds the checkpoint and
 * then the registration within that checkpoint's event, checks access and duplicates, and saves
 * one CheckpointPass. Each failure is thrown as an ApiResultException carrying an HTTP-style code.
 * The single endpoint turns that exception into a response, while the batch endpoint records
 * failures and continues; the two list actions read one event's checkpoints and passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using SelneRix.Data;
using SelneRix.Models;
using SelneRix.Models.API.v1;
using SelneRix.Models.API.v1._0;
using SelneRix.Models.API.v1._0.CheckpointViewModels;
using SelneRix.Tools;
using SelneRix.Tools.Exceptions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.EntityFrameworkCore;

namespace SelneRix.Controllers.API.v1._0
{
    [Route("API/v1.0/[controller]")]
    public class CheckpointController : ApiController
    {
        public CheckpointController(SelneRixDbContext context) : base(context)
        {
        }

        [HttpGet]
        [Route("list/{eventId}")]
        public IActionResult List(int eventId)
        {
            // Existence is checked before access here, so an unknown event gives 404 to anyone,
            // the reverse of the order in PassesList.
            var ev = _context.Events.Include(p => p.Checkpoints).Where(p => p.EventId == eventId).FirstOrDefault();
            if (ev == null)
                return NotFound("Specified event not found.");
            if (!UserHasAccessToEvent(eventId))
            {
                return Forbid("User cannot access specified event");
            }
            return new ObjectResult(ev.Checkpoints.Select(p => new CheckpointListViewModel
            {
                CheckpointId = p.CheckpointId,
                Description = p.Description,
                Latitude = p.Latitude,
                Longitude = p.Longitude,
                Name = p.Name
            }));
        }

        /// <summary>
        /// A zero checkpointId or registrationId means no filter on that field. Both default to
        /// zero, so with neither given, every pass of the event is returned.
        /// </summary>
        [HttpGet]
        [Route("pass/list/{eventId}")]
        public IActionResult PassesList(int eventId, [FromQuery] int checkpointId = 0, [FromQuery] int registrationId = 0)
        {
            if (!UserHasAccessToEvent(eventId))
            {
                return Forbid("User does not have access to this event.");
            }
            if (!_context.Events.Any(p => p.EventId == eventId))
            {
                return NotFound("Specified event not found.");
            }
            IQueryable<CheckpointPass> query = _context.CheckpointPasses.Where(p => p.EventId == eventId);
            if (checkpointId != 0)
                query = query.Where(p => p.CheckpointId == checkpointId);
            if (registrationId != 0)
                query = query.Where(p => p.RegistrationId == registrationId);
            return new ObjectResult(query.Select(p => new PassListViewModel
            {
                CheckpointId = p.CheckpointId,
                EventId = p.EventId,
                RegistrationId = p.RegistrationId,
                Time = p.Time,
            }));
        }

        /// <summary>
        /// Returns 200 with no body on success; an ApiResultException from RegisterPass is handed
        /// to GetResultFromApiException to form the response.
        /// </summary>
        [HttpPost]
        [Route("pass")]
        public IActionResult Pass([FromBody]CheckpointPassViewModel model)
        {
            try
            {
                RegisterPass(model);
                return Ok();
            }
            catch (ApiResultException ex)
            {
                return GetResultFromApiException(ex);
            }
        }

        /// <summary>
        /// Each pass is registered and saved on its own, so passes before and after a failing one
        /// stay stored. The response is 200 either way, with a body listing each failed request
        /// with its code and text only when something failed.
        /// </summary>
        [HttpPost]
        [Route("pass/batch")]
        public IActionResult BatchPass([FromBody]CheckpointPassViewModel[] models)
        {
            if (models == null)
            {
                // A body that could not be bound to an array gives 404, the same code RegisterPass
                // uses for an unreadable body.
                return NotFound("Failed to load data to process.");
            }
            List<object> failedList = new List<object>();
            foreach (CheckpointPassViewModel model in models)
            {
                try
                {
                    RegisterPass(model);
                }
                catch (ApiResultException ex)
                {
                    failedList.Add(new { Request = model, ErrorCode = ex.ErrorCode, ErrorDetails = ex.ErrorText });
                }
            }
            if (failedList.Count > 0)
                return Ok(failedList);
            else
                return Ok();
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure is thrown: missing body 404, invalid
        /// model 400, unknown checkpoint 404, unknown registration 400, no access 403, repeated
        /// pass 409, save error 500.
        /// </summary>
        private void RegisterPass(CheckpointPassViewModel model)
        {
            if (model == null)
            {
                throw new ApiResultException() { ErrorCode = 404, ErrorText = "Could not load data from the request body." };
            }
            // ModelState covers the whole request, so in a batch one invalid element makes every
            // element fail here with the first error message.
            if (!ModelState.IsValid)
            {
                throw new ApiResultException() { ErrorText = $"Request body validation failed: {ModelState.Values.SelectMany(p => p.Errors).FirstOrDefault()?.ErrorMessage}", ErrorCode = 400 };
            }
            var checkpoint = _context.Checkpoints.Where(p => p.CheckpointId == model.CheckpointId).FirstOrDefault();
            if (checkpoint == null)
            {
                throw new ApiResultException() { ErrorText = "Checkpoint with specified id not found", ErrorCode = 404 };
            }
            // The registration is searched for only inside the checkpoint's event, so a valid id
            // from another event is not found. An IdType that matches neither case leaves reg null
            // and ends in the 400 below.
            Registration reg = null;
            switch (model.IdType)
            {
                case CheckpointPassViewModel.IdentificationType.IdentificationNumber:
                    reg = _context.Registrations.Where(p => p.EventId == checkpoint.EventId && p.IdentificationNumber == model.Identification).FirstOrDefault();
                    break;
                case CheckpointPassViewModel.IdentificationType.RegistrationId:
                    int regId;
                    // For RegistrationId the identification string must parse as an integer, such
                    // as "42"; text such as "A42" is rejected before any lookup.
                    if (!int.TryParse(model.Identification, out regId))
                    {
                        throw new ApiResultException() { ErrorText = "Could not parse registration id.", ErrorCode = 400 };
                    }
                    else
                    {
                        reg = _context.Registrations.Where(p => p.EventId == checkpoint.EventId && p.RegistrationId == regId).FirstOrDefault();
                    }
                    break;
            }
            if (reg == null)
            {
                throw new ApiResultException() { ErrorText = "Could not find specified registration.", ErrorCode = 400 };
            }
            if (!UserHasAccessToEvent(checkpoint.EventId))
            {
                throw new ApiResultException() { ErrorText = "User doesn't have access to this even.", ErrorCode = 403 };
            }
            // Only one pass is allowed per checkpoint and registration, and the error reports the
            // time of the pass already stored.
            var existingPass = _context.CheckpointPasses.Where(p => p.CheckpointId == checkpoint.CheckpointId && p.RegistrationId == reg.RegistrationId).FirstOrDefault();
            if (existingPass != null)
            {
                throw new ApiResultException() { ErrorText = $"This registration already passed this checkpoint at {existingPass.Time}", ErrorCode = 409 };
            }
            // EventId is taken from the registration, which was found within the checkpoint's
            // event, so the pass's event matches both.
            _context.CheckpointPasses.Add(new CheckpointPass
            {
                CheckpointId = checkpoint.CheckpointId,
                RegistrationId = reg.RegistrationId,
                EventId = reg.EventId,
                Time = model.Time
            });
            try
            {
                _context.SaveChanges();
            }
            catch (Exception ex)
            {
                // The pass that failed must not be saved again with the next one of a batch.
                _context.ChangeTracker.Clear();
                throw new ApiResultException() { ErrorText = ex.Message, ErrorCode = 500 };
            }
        }
    }
}
