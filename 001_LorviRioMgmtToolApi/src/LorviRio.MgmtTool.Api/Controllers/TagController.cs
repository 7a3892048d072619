/*
 * Serves authorized HTTP endpoints that list, create, rename, delete and bulk-reset tags.
 * Existence checks go through the device service, while writes use a tag repository from the unit
 * of work and are persisted by its SaveChanges. Exceptions inside the write blocks are logged and
 * become a 400 response with an UnexpectedError code. A missing tag gives 404, and a duplicate
 * name on create gives 400.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Controllers {

	[Route("api/[controller]")]
	[ApiExplorerSettings(IgnoreApi = true)]
	[Authorize()]
	public class TagController : MtBaseController {

		private readonly IMapper _mapper;
		private readonly IUnitOfWork _unitOfWork;
		private readonly IDeviceService _deviceService;


		public TagController(ILogger<TagController> logger, IMapper mapper, IDeviceService deviceService, IUnitOfWork unitOfWork) : base(logger) {
			_mapper = mapper;
			_deviceService = deviceService;
			this._unitOfWork = unitOfWork;
		}


		/// <summary>
		/// Getting all tags
		/// </summary>
		[HttpGet("list")]
		[ProducesResponseType(typeof(ICollection<TagDto>), StatusCodes.Status200OK)]
		public IActionResult Get() {
			IGenericRepository<Tag> tagRepo = _unitOfWork.GetRepository<Tag>();
			// Tags are sorted by name before mapping, so clients get them in alphabetical order.
			IEnumerable<Tag> tags = tagRepo.GetAll(true).OrderBy(x => x.Name);

			return Ok(_mapper.Map<TagDto[]>(tags));
		}

		/// <summary>
		/// Updates tag
		/// </summary>
		[HttpPut("{tagId}")]
		[ProducesResponseType(StatusCodes.Status200OK)]
		public IActionResult Update(int tagId, [FromBody] TagDto dto) {
			_logger.LogInformation("Update tag <" + dto.Name);

			// The tag is looked up by the Id in the request body. Only Name is copied onto the
			// loaded entity, so its other stored fields are kept.
			Tag? tag = _deviceService.GetTag(dto.Id);
			if (tag == null) {
				return NotFound(CreateApiResponse(ApiResponseCode.TagNotExists));
			}
			tag.Name = dto.Name;

			try {
				IGenericRepository<Tag> tagRepo = _unitOfWork.GetRepository<Tag>();
				tagRepo.Update(tag, tag.Id);
				_unitOfWork.SaveChanges();
				return Ok();

			} catch (Exception ex) {
				_logger.LogError(ex, $"Error on updating tag <{dto.Id}/{dto.Name}>");
			}

			return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
		}

		[HttpPost]
		[ProducesResponseType(typeof(int), StatusCodes.Status201Created)]
		public IActionResult Create([FromBody] TagDto dto) {
			_logger.LogInformation("Create tag <" + dto.Name + ">");

			// Names must be unique, so an existing tag with the same name stops the insert before
			// the repository is touched.
			Tag? tag = _deviceService.GetTag(dto.Name);
			if (tag != null) {
				_logger.LogWarning("Tag <" + dto.Name + "> already exists");
				return BadRequest(CreateApiResponse(ApiResponseCode.TagAlreadyExists, dto.Name));
			}

			try {
				IGenericRepository<Tag> tagRepo = _unitOfWork.GetRepository<Tag>();
				tag = _mapper.Map<Tag>(dto);
				tagRepo.Insert(tag);
				_unitOfWork.SaveChanges();

				return Ok();

			} catch (Exception ex) {
				_logger.LogError(ex, "Cannot create tag <" + dto.Name + ">.");
			}

			return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError, dto.Name));
		}

		[HttpDelete("{tagId}")]
		[ProducesResponseType(StatusCodes.Status200OK)]
		public IActionResult Delete(int tagId) {
			_logger.LogInformation($"Delete tag <{tagId}>");

			Tag? tag = _deviceService.GetTag(tagId);
			if (tag == null) {
				return NotFound(CreateApiResponse(ApiResponseCode.TagNotExists));
			}

			try {
				IGenericRepository<Tag> tagRepo = _unitOfWork.GetRepository<Tag>();
				Tag? t = tagRepo.GetById(tagId);

				tagRepo.Delete(tagId);
				_unitOfWork.SaveChanges();

				return Ok();

			} catch (Exception ex) {
				_logger.LogError(ex, $"Cannot delete tag <{tagId}>.");
			}

			return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError, tagId.ToString()));
		}

		/// <summary>
		/// Creates, updates or deletes the tags. For this consider the passed tags as current tags.
		/// </summary>
		[HttpPut("reset", Name = "ResetTag")]
		[ProducesResponseType(StatusCodes.Status200OK)]
		public async Task<ActionResult<TagDto>> Reset([FromBody] TagDto[] tags) {
			_logger.LogInformation("Resetting tags ...");

			try {
				IGenericRepository<Tag> tagsRepo = _unitOfWork.GetRepository<Tag>();
				var currentTags = await tagsRepo.GetAllAsync();
				// An existing tag is renamed only when the input has its Id with a different name.
				// Entries whose name is unchanged produce no update.
				List<Tag> updateTags = currentTags.Where(x => tags.Any(t => t.Id == x.Id && t.Name != x.Name)).ToList();
				// An input entry with an Id of zero or less counts as a new tag.
				List<Tag> addedTags = tags.Where(x => x.Id <= 0).Select(dto => _mapper.Map<Tag>(dto)).ToList();
				// A stored tag whose Id is absent from the input is removed. For example, with
				// stored {1:"A", 2:"B"} and input [{1,"X"}, {0,"C"}], tag 1 is renamed to X, C is
				// added and tag 2 is deleted.
				List<Tag> deletedTags = currentTags.Where(x => !tags.Any(t => t.Id == x.Id)).ToList();

				_logger.LogDebug($"Resetting tags: {updateTags.Count} updated, {addedTags.Count} added, {deletedTags.Count} deleted");

				foreach (var tag in addedTags) {
					tagsRepo.Insert(tag);
				}

				foreach (var tag in updateTags) {
					// The null-forgiving operator holds because updateTags only contains tags
					// whose Id matched an input entry.
					var dto = tags.FirstOrDefault(t => t.Id == tag.Id)!;
					tag.Name = dto.Name;
					tagsRepo.Update(tag, tag.Id);
				}

				foreach (var tag in deletedTags) {
					tagsRepo.Delete(tag.Id);
				}
				// If there are no inserts, renames or deletes, saving is skipped.
				if (updateTags.Any() || addedTags.Any() || deletedTags.Any()) {
					_unitOfWork.SaveChanges();
				}

				// The response is the full tag set, read again from the repository after the
				// changes.
				return Ok(_mapper.Map<TagDto[]>(await tagsRepo.GetAllAsync()));

			} catch (Exception ex) {
				// The whole input array is serialized into the error log, so the failing request
				// can be seen.
				_logger.LogError(ex, "Error on resetting tags <" + JsonConvert.SerializeObject(tags) + ">.");
			}

			return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
		}

	}
}
