/*
 * Gives every device whose Password is null or empty the encrypted form of a fixed default string.
 * Matching devices are loaded into a list first. The string is encrypted once through the injected
 * crypto service, and the same result is assigned to each device.
 */
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Interfaces;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class UseDefaultPW : OneTimeJob
    {
        public UseDefaultPW(ILogger<OneTimeJob> logger, ICryptoService cryptoService) : base(logger)
        {
            _cryptoService = cryptoService;
        }

        public override Guid JobId => Guid.Parse("7c23cc71-b3cd-4013-b84b-7f41bb2fec56");

        public override DateTime DateOfCoding => new DateTime(2025, 02, 17, 07, 25, 0);

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var deviceRepo = unitOfWork.GetRepository<Device>();
            // ToList finishes the query before any device is changed.
            var devicesWithNoPWs = deviceRepo.Where(x => string.IsNullOrEmpty(x.Password)).ToList();
            // Encryption runs only when at least one device matches; with none, nothing changes.
            if (devicesWithNoPWs.Any()) {
                var defaultEncryptedWolfPW = _cryptoService.Encrypt("Password");
                
                devicesWithNoPWs.ForEach(d => 
                {
                    d.Password = defaultEncryptedWolfPW;
                });
            }
        }

        private readonly ICryptoService _cryptoService;
    }
}
