/*
 * Adapts a repository of subjects, tenants, claims, secrets and authenticator devices to the
 * IdentityManager2 service contract, where users map to subjects and roles map to tenants. Reads
 * mostly go through the first repository, while every add, set and remove call goes through the
 * second. User writes, both at creation and per property, funnel into SetProperty, which
 * normalizes each value by type before storing it as a claim, a secret or a role claim.
 * GetUserAsync builds a property and claim view whose shape matches what SetProperty and
 * RemoveUserClaimAsync expect back, such as "true"/"false" flags and device lines.
 */
using IdentityManager2;
using IdentityManager2.Core;
using IdentityManager2.Core.Metadata;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Telbezo.Identity.Legacy;
using Telbezo.Identity.Legacy.Model;

namespace Telbezo.Identity.IdMng
{
	public class IdentityManagerService : IIdentityManagerService
	{
		IIdentityRepository _repository;
		/// <summary>
		/// Used for every add, set and remove call and for a few reads; _repository serves most
		/// lookups.
		/// </summary>
		private IIdentityRepository2 _repository2;
		public IdentityManagerService(
			IIdentityRepository repository,
			IIdentityRepository2 repository2)
		{
			this._repository = repository;
			this._repository2 = repository2;
		}

		public async Task<IdentityManagerResult> AddUserClaimAsync(string subject, string type, string value)
		{
			Log.Debug($"AddUserClaimAsync: {subject}, {type}, {value}");
			await _repository2.AddClaim(subject, type, value);
			return IdentityManagerResult.Success;
		}

		public async Task<IdentityManagerResult<CreateResult>> CreateRoleAsync(IEnumerable<PropertyValue> properties)
		{
			// The tenant id is taken from the "Name" create property declared in GetMetadata; a
			// missing or empty value throws instead of returning an error result.
			var tenantIdProperty = properties.FirstOrDefault(x => x.Type == "Name");
			if (tenantIdProperty != null && !string.IsNullOrEmpty(tenantIdProperty.Value))
			{
				string tenantId = tenantIdProperty.Value;

				await _repository2.AddTenant(tenantId);

				var result = new CreateResult()
				{
					Subject = tenantId
				};
				return new IdentityManagerResult<CreateResult>(result);
			}
			else
			{
				throw new InvalidOperationException();
			}
		}

		public async Task<IdentityManagerResult<CreateResult>> CreateUserAsync(IEnumerable<PropertyValue> properties)
		{
			// A fresh subject id is obtained first, then each submitted property is stored in
			// input order through SetProperty, so name rebuilding and value normalization apply
			// exactly as for later edits.
			string userSubject = await this._repository2.GetNewSubjectId();

			foreach (var prop in properties)
			{
				await SetProperty(userSubject, prop.Type, prop.Value);
			}

			var result = new CreateResult()
			{
				Subject = userSubject
			};
			return new IdentityManagerResult<CreateResult>(result);
		}

		public async Task<IdentityManagerResult> DeleteRoleAsync(string subject)
		{
			await this._repository2.RemoveTenant(subject);
			return IdentityManagerResult.Success;
		}

		public async Task<IdentityManagerResult> DeleteUserAsync(string subject)
		{
			await this._repository2.RemoveSubject(subject);
			return IdentityManagerResult.Success;
		}

		public Task<IdentityManagerMetadata> GetMetadataAsync()
		{
			return Task.FromResult(this.GetMetadata());
		}

		public async Task<IdentityManagerResult<RoleDetail>> GetRoleAsync(string id)
		{
			var tenant = await this._repository.GetTenant(id);
			if (tenant == null)
			{
				// A missing tenant yields an error result rather than an exception.
				return new IdentityManagerResult<RoleDetail>(new string[] { "not Tenant provided" });
			}

			var detail = new RoleDetail()
			{
				Subject = tenant.Id,
				Name = tenant.Id,
			};

			var allClaimTypes = new string[] { "endpoint", "squirrelurl", "feature" };
			// Ids starting with "deployment_" edit endpoint, squirrelurl and feature; any other
			// tenant edits deployment and feature.
			if (!tenant.Id.StartsWith("deployment_"))
			{
				allClaimTypes = new string[] { "deployment", "feature" };
			}

			var claims = await this._repository2.GetTenantClaims(id, allClaimTypes);

			// Several feature claims are merged into one semicolon-separated value, e.g. "a" and
			// "b" become "a;b", so the editor shows a single field.
			var fvalue = string.Join(";", claims.Where(x => x.Type == "feature").Select(x => x.Value));
			if (!string.IsNullOrEmpty(fvalue))
			{
				claims = claims.Where(x => x.Type != "feature").Union(new ClaimDTO[] { new ClaimDTO("feature", fvalue) }).ToArray();
			}

			var properties = claims
				.Select(x => new PropertyValue()
				{
					Type = x.Type,
					Value = x.Value ?? string.Empty
				}).ToList();

			// Claim types the tenant lacks are added with empty values so every editable field
			// appears.
			properties.AddRange(allClaimTypes.Where(x => properties.All(p => p.Type != x))
				.Select(x => new PropertyValue() { Type = x, Value = string.Empty }));

			detail.Properties = properties.OrderBy(x => x.Type).ToList();

			return new IdentityManagerResult<RoleDetail>(detail);
		}

		public async Task<IdentityManagerResult<UserDetail>> GetUserAsync(string subject)
		{
			// Of the twelve update types, the eight other than password, yubikey_identity,
			// Auszubildend and Verwaltung are read as plain claims; those four are filled in
			// separately below.
			var propertyClaims = GetUpdateMetadata().Select(x => x.Type).Where(x => x != "password" && x != "yubikey_identity" && x != "Auszubildend" && x != "Verwaltung").ToList();
			// tenant, role and name are fetched too; they end up in the claims list, not in
			// properties.
			var r = await this._repository.GetClaims(subject, propertyClaims.Union(new string[] { "tenant", "role", "name" }).ToArray());

			var props = r
				.Where(x => propertyClaims.Contains(x.Type))
				.Select(x => new PropertyValue() { Type = x.Type, Value = x.Value })
				.ToList();
			var passwordHash = await this._repository.GetSecret(subject, "password");
			// Only a "..." marker is exposed when a hash exists, so the stored hash itself is
			// never returned; null means no password.
			var passwordValue = string.IsNullOrEmpty(passwordHash) ? null : "...";
			props.Add(new PropertyValue() { Type = "password", Value = passwordValue });
			props.Add(new PropertyValue() { Type = "yubikey_identity", Value = await this._repository.GetSecret(subject, "yubikey_identity") ?? string.Empty });

			// The two role flags are shown as "true"/"false" strings, the form SetProperty parses
			// with bool.TryParse.
			var isAzubi = r.Where(x => x.Type == "role").Any(x => x.Value == "Auszubildend");
			props.Add(new PropertyValue() { Type = "Auszubildend", Value = isAzubi ? "true" : "false" });
			var isAdmin = r.Where(x => x.Type == "role").Any(x => x.Value == "Verwaltung");
			props.Add(new PropertyValue() { Type = "Verwaltung", Value = isAdmin ? "true" : "false" });

			// Property types with no stored claim get an empty value so the edit form lists them
			// all.
			props.AddRange(propertyClaims.Where(x => r.All(y => y.Type != x))
					.Select(x => new PropertyValue() { Type = x, Value = "" }));

			var claims = r
				.Where(x => !propertyClaims.Contains(x.Type))
				.Select(x => new ClaimValue() { Type = x.Type, Value = x.Value })
				.ToList();

			var tokenClaims = new List<ClaimValue>();

			var devices = await this._repository.GetU2FDevices(subject);
			if (devices.Any())
			{
				var deviceCounters = await this._repository.GetU2FDeviceCounters(devices.Select(x => x.U2fDevice.DeviceId).ToArray());
				foreach (var device in devices
					.Select(x => new
					{
						U2fDevice = x.U2fDevice,
						Counter = deviceCounters.FirstOrDefault(y => y.DeviceID == x.U2fDevice.DeviceId)
					})
					.OrderBy(x => ((x.Counter?.Counter ?? 0) != 0) ? 1 : 0)
					.ThenByDescending(x => x.Counter?.Date ?? DateTime.Today)
					.ThenByDescending(x => x.U2fDevice.Created))
				{

					string devInfo;
					if (device.Counter != null && device.Counter.Date.HasValue)
					{
						devInfo = $"{device.U2fDevice.Created:yyyy-MM-dd}: '{device.U2fDevice.DeviceId}' (zuletzt am {device.Counter.Date})";
					}
					else
					{
						// A device without a usage date counts as newly registered only if created
						// under 30 seconds ago.
						var flag = (DateTime.Now.Subtract(device.U2fDevice.Created).TotalSeconds < 30) ? "Neu registriert" : "Noch nicht verwendet";
						devInfo = $"{device.U2fDevice.Created:yyyy-MM-dd}: '{device.U2fDevice.DeviceId}' ({flag})";
					}

					tokenClaims.Add(new ClaimValue() { Type = "u2ftoken", Value = devInfo });
				}
			}

			// FIDO2 devices are formatted the same way and also listed under the "u2ftoken" claim
			// type, so RemoveUserClaimAsync handles both kinds.
			devices = await this._repository.GetFido2Devices(subject);
			if (devices.Any())
			{
				var deviceCounters = await this._repository.GetFido2DeviceCounters(devices.Select(x => x.Fido2Device.DeviceId).ToArray());
				foreach (var device in devices
					.Select(x => new
					{
						Fido2Device = x.Fido2Device,
						Counter = deviceCounters.FirstOrDefault(y => y.DeviceID == x.Fido2Device.DeviceId)
					})
					.OrderBy(x => ((x.Counter?.Counter ?? 0) != 0) ? 1 : 0)
					.ThenByDescending(x => x.Counter?.Date ?? DateTime.Today)
					.ThenByDescending(x => x.Fido2Device.Created))
				{

					string devInfo;
					if (device.Counter != null && device.Counter.Date.HasValue)
					{
						devInfo = $"{device.Fido2Device.Created:yyyy-MM-dd}: '{device.Fido2Device.DeviceId}' (zuletzt am {device.Counter.Date})";
					}
					else
					{
						var flag = (DateTime.Now.Subtract(device.Fido2Device.Created).TotalSeconds < 30) ? "Neu registriert" : "Noch nicht verwendet";
						devInfo = $"{device.Fido2Device.Created:yyyy-MM-dd}: '{device.Fido2Device.DeviceId}' ({flag})";
					}

					tokenClaims.Add(new ClaimValue() { Type = "u2ftoken", Value = devInfo });
				}
			}

			// Each line starts with the yyyy-MM-dd creation date, so this descending string sort
			// lists newest-created devices first and sets the final order.
			claims.AddRange(tokenClaims.OrderByDescending(x => x.Value));

			props = OrderUserProps(props).ToList();

			return new IdentityManagerResult<UserDetail>(new UserDetail
			{
				Subject = subject,
				Name = r.Where(x => x.Type == "name").Select(x => x.Value).FirstOrDefault(),
				Username = r.Where(x => x.Type == "username").Select(x => x.Value).FirstOrDefault(),
				Properties = props,
				Claims = claims,
			});
		}

		public async Task<IdentityManagerResult<QueryResult<RoleSummary>>> QueryRolesAsync(string filter, int start, int count)
		{
			var tenants = await this._repository.GetTenants();

			if (!string.IsNullOrEmpty(filter))
			{
				// Matching is a case-insensitive substring test on the tenant id.
				tenants = tenants.Where(x => x.Id.ToLower().Contains(filter.ToLower())).ToArray();
			}

			// Total counts tenants after filtering but before paging.
			int total = tenants.Length;

			// A negative start disables paging and returns every filtered tenant.
			var data = (start < 0) ? tenants : tenants.Skip(start).Take(count).ToArray();

			var qryResult = new QueryResult<RoleSummary>
			{
				Count = data.Length,
				Filter = filter,
				Start = start,
				Items = data.Select(x => new RoleSummary
				{
					Name = x.Id,
					Subject = x.Id,
					Description = x.Deployment
				}).ToList(),
				Total = total
			};

			return new IdentityManagerResult<QueryResult<RoleSummary>>(qryResult);
		}

		public async Task<IdentityManagerResult<QueryResult<UserSummary>>> QueryUsersAsync(string filter, int start, int count)
		{
			// A null filter becomes empty so the Contains("token") test below cannot fail.
			filter = filter ?? string.Empty;

			var r = await this._repository.FindAll(filter, start, count);

			QueryResult<UserSummary> qryResult;
			// With no repository result an empty page is returned, echoing the requested start and
			// count with a total of 0.
			if (r?.Result == null)
			{
				qryResult = new QueryResult<UserSummary>()
				{
					Filter = filter,
					Start = start,
					Count = count,
					Total = 0,
					Items = new List<UserSummary>(),
				};
			}
			else
			{
				qryResult = new QueryResult<UserSummary>()
				{
					Filter = filter,
					Start = r.Start,
					Count = r.Result.Length,
					Items = r.Result.Select(x => new UserSummary()
					{
						Subject = x.Subject,
						Username = filter.Contains("token") ? GetDeviceInfo(x) : GetTenantRoleInfo(x),
						Name = x.Name
					}).ToList(),
					Total = r.Total
				};
			}

			return new IdentityManagerResult<QueryResult<UserSummary>>(qryResult);
		}

		/// <summary>
		/// Liefert die Tenant-Role Info im Benutzernamenfeld des Users..
		/// </summary>
		/// <param name="entry"></param>
		/// <returns></returns>
		string GetTenantRoleInfo(SubjectFindResultEntry entry)
		{
			// Example: tenants a,b,c,d with role x give "a,b+2;x"; beyond two tenants only a count
			// of the rest is shown.
			var tenant = $"{string.Join(",", entry.Tenants)}";
			if (entry.Tenants.Length > 2)
			{
				tenant = $"{string.Join(",", entry.Tenants.Take(2))}+{entry.Tenants.Length - 2}";
			}
			var role = $"{string.Join(",", entry.Roles)}";
			// Empty parts are dropped, so a subject with roles but no tenants shows only the
			// roles, without a leading separator.
			return string.Join(";", (new string[] { tenant, role }).Where(x => !string.IsNullOrEmpty(x)));
		}

		string GetDeviceInfo(SubjectFindResultEntry entry)
		{
			return $"{string.Join(",", entry.Devices)}";
		}

		public async Task<IdentityManagerResult> RemoveUserClaimAsync(string subject, string type, string value)
		{
			if (type == "u2ftoken")
			{
				//2021-09-02: 'DB6E991CA887140F'
				// Ausnahme (bei Passkeys)
				var regex = new Regex(@"^\d\d\d\d-\d\d.\d\d: \'(?<deviceID>#?\w+)\'");
				var m = regex.Match(value);
				if (!m.Success)
				{
					throw new InvalidOperationException("DeviceID konnte nicht ermittelt werden!");
				}
				string deviceID = m.Groups["deviceID"].Value;
				// Removal is by extracted device id; the rest of the line, such as the last-use
				// note, is ignored.
				await this._repository2.RemoveU2FDevice(subject, deviceID);
			}
			else
			{
				await this._repository2.RemoveClaim(subject, type, value);
			}
			return IdentityManagerResult.Success;
		}

		public async Task<IdentityManagerResult> SetRolePropertyAsync(string subject, string type, string value)
		{
			// Features already granted by the tenant's deployment tenant are stripped before
			// saving, so only extra features are stored.
			if (type == "feature" && !string.IsNullOrEmpty(value))
			{
				var devClaims = await this._repository.GetTenantClaims(subject, new string[] { "deployment" });
				string deployment = devClaims.Select(x => x.Value).FirstOrDefault();
				if (!string.IsNullOrEmpty(deployment))
				{
					var deploymentClaims = await this._repository2.GetTenantClaims("deployment_" + deployment, new string[] { "feature" });
					var deploymentFeatures = deploymentClaims?.Select(x => x.Value)?.ToArray() ?? Array.Empty<string>();
					// Example: input "a; B ;c" with deployment features "b" stores "a;c", since
					// the comparison ignores case.
					var claimsInput = value.Split(";").Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)).ToArray();
					claimsInput = claimsInput.Except(deploymentFeatures, StringComparer.OrdinalIgnoreCase).ToArray();
					value = string.Join(";", claimsInput);
				}
			}
			// Empty values and tenants without a deployment claim are written unchanged.
			await this._repository2.SetTenantClaim(subject, type, value);
			return IdentityManagerResult.Success;
		}

		public async Task<IdentityManagerResult> SetUserPropertyAsync(string subject, string type, string value)
		{
			await this.SetProperty(subject, type, value);
			return IdentityManagerResult.Success;
		}

		private async Task SetProperty(string subject, string type, string value)
		{
			// Null becomes empty and whitespace is trimmed before any type-specific handling.
			value = value?.Trim() ?? string.Empty;

			if (type == "password")
			{
				// An empty password stores an empty secret instead of a hash.
				var passwordHash = !string.IsNullOrEmpty(value) ? PasswordHash.CreateHash(value) : string.Empty;
				await this._repository2.SetSecret(subject, type, passwordHash);
			}
			else if (type == "birthdate")
			{
				// Unparseable dates become null via FormatDateTime.
				value = FormatDateTime(value);
				await this._repository2.SetClaim(subject, type, value);
			}
			else if (type == "q")
			{
				if (!string.IsNullOrEmpty(value))
				{
					// Only codes in the list below are stored, compared after uppercasing; any
					// other input clears the claim.
					value = value.Trim().ToUpper();
					var validQualifikationen = new string[]
					{
						"DGKP", "DPGKP", "DKKP",
						"FSB-A", "FSB-BA", "FSB-BB",
						"DSB-A", "DSB-F", "DSB-BA", "DSB-BB",
						"PFA", "PA", "HH", "AZB"
					};
					if (!validQualifikationen.Contains(value))
					{
						value = string.Empty;
					}
				}
				await this._repository2.SetClaim(subject, type, value);
			}
			else if (type == "gbr")
			{
				if (!string.IsNullOrEmpty(value))
				{
					value = value.Trim();
				}
				await this._repository2.SetClaim(subject, type, value);
			}
			else if (type == "yubikey_identity")
			{
				string withoutCommas = null;
				if (!string.IsNullOrEmpty(value))
				{
					var ident = new List<string>();
					// Entries shorter than 12 characters are dropped and longer ones cut to their
					// first 12, so "abcdefghijklmn, abcdefghijkl, xyz" stores "abcdefghijkl" once
					// after Distinct.
					foreach (var val in value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
						.Select(x => x.Trim()).Where(x => x.Length >= 12))
					{
						var tid = val.Substring(0, 12);
						ident.Add(tid);
					}
					withoutCommas = string.Join(",", ident.Distinct());
				}
				// An empty input stores a null secret.
				await this._repository2.SetSecret(subject, type, withoutCommas);
			}
			else if (type == "totp_key")
			{
				if (value == null)
				{
					value = string.Empty;
				}
				await this._repository2.SetSecret(subject, type, value.Trim());
			}
			else if (type == "Auszubildend")
			{
				// Text that is not "true"/"false" counts as false and removes the role.
				if (!bool.TryParse(value, out bool bvalue))
				{
					bvalue = false;
				}

				if (bvalue)
				{
					await this._repository2.AddClaim(subject, "role", type);
				}
				else
				{
					await this._repository2.RemoveClaim(subject, "role", type);
				}
			}
			else if (type == "Verwaltung")
			{
				if (!bool.TryParse(value, out bool bvalue))
				{
					bvalue = false;
				}

				if (bvalue)
				{
					await this._repository2.AddClaim(subject, "role", type);
				}
				else
				{
					await this._repository2.RemoveClaim(subject, "role", type);
				}
			}
			else
			{
				await this._repository2.SetClaim(subject, type, value);
			}

			// After either name part changes, "name" is rebuilt as the stored parts joined by a
			// space; with one part missing it is just the other.
			if (type == "family_name" || type == "given_name")
			{
				var vals = await _repository2.GetClaims(subject, new string[] { "family_name", "given_name" });
				string name = string.Join(" ", vals.Select(x => x.Value?.Trim())).Trim();
				await _repository2.SetClaim(subject, "name", name);
			}
		}

		/// <summary>
		/// These five fields are shown when creating a user; GetUpdateMetadata extends the same
		/// list.
		/// </summary>
		private IEnumerable<PropertyMetadata> GetCreateMetadata()
		{
			var props = new List<PropertyMetadata>()
			{
				new PropertyMetadata()
				{
					Name = "Familienname",
					Type = "family_name",
					DataType = PropertyDataType.String,
					Required = true
				},
				new PropertyMetadata()
				{
					Name = "Vorname",
					Type = "given_name",
					DataType = PropertyDataType.String,
					Required = true
				},
				new PropertyMetadata()
				{
					Name = "Benutzername",
					Type = "username",
					DataType = PropertyDataType.String,
					Required = false
				},
				new PropertyMetadata()
				{
					Name = "Verwaltung",
					Type = "Verwaltung",
					DataType = PropertyDataType.Boolean,
					Required = false
				},
				new PropertyMetadata()
				{
					Name = "Auszubildend",
					Type = "Auszubildend",
					DataType = PropertyDataType.Boolean,
					Required = false
				}
			};
			return props;
		}

		private IEnumerable<PropertyMetadata> GetUpdateMetadata()
		{
			// Update fields are the create fields plus seven more; GetUserAsync also derives its
			// property claim list from this.
			var props = GetCreateMetadata().ToList();

			props.AddRange(new PropertyMetadata[]
			{
				new PropertyMetadata()
				{
					Name = "Kennwort",
					Type = "password",
					DataType = PropertyDataType.Password,
					Required = false
				},
				new PropertyMetadata()
				{
					Name = "Yubikey",
					Type = "yubikey_identity",
					DataType = PropertyDataType.String,
					Required = false
				},
				new PropertyMetadata()
				{
					Name = "TOTP",
					Type = "totp_key",
					DataType = PropertyDataType.Password,
					Required = false
				},
				new PropertyMetadata()
				{
					Name = "Geburtsdatum",
					Type = "birthdate",
					DataType = PropertyDataType.String,
					Required = false
				},
				new PropertyMetadata()
				{
					Name = "externe Referenz",
					Type = "refid",
					DataType = PropertyDataType.String,
					Required = false
				},
				new PropertyMetadata()
				{
					Name = "Qualifikation",
					Type = "q",
					DataType = PropertyDataType.String,
					Required = false
				},
				new PropertyMetadata()
				{
					Name = "Gbr-Eintragungsnummer",
					Type = "gbr",
					DataType = PropertyDataType.String,
					Required = false
				}
			}
			);

			return props;
		}


		IdentityManagerMetadata _metadata;
		/// <summary>
		/// Built on the first call and then reused from _metadata.
		/// </summary>
		private IdentityManagerMetadata GetMetadata()
		{
			if (this._metadata == null)
			{
				var tenantProps = new List<PropertyMetadata>()
				{
					new PropertyMetadata()
				{
						DataType =  PropertyDataType.String,
						Name = "Name",
						Required = true,
						Type = "Name"
					}
				};

				var roleProps = new List<PropertyMetadata>()
				{
					new PropertyMetadata
					{
						DataType = PropertyDataType.String,
						Name = "Deployment",
						Required = false,
						Type = "deployment"
					},
					new PropertyMetadata()
					{
						DataType = PropertyDataType.Url,
						Name = "Endpoint",
						Required = false,
						Type = "endpoint"
					},
					new PropertyMetadata
					{
						DataType = PropertyDataType.String,
						Name = "Features",
						Required = false,
						Type = "feature"
					},
					new PropertyMetadata()
					{
						DataType = PropertyDataType.String,
						Name = "Squirrel",
						Required = false,
						Type = "squirrelurl"
					},
				};

				this._metadata = new IdentityManagerMetadata
				{
					UserMetadata = new UserMetadata
					{
						SupportsCreate = true,
						SupportsDelete = true,
						SupportsClaims = true,
						CreateProperties = GetCreateMetadata(),

						UpdateProperties = GetUpdateMetadata()
					},
					RoleMetadata = new RoleMetadata
					{
						RoleClaimType = "tenant",
						SupportsCreate = true,
						SupportsDelete = true,
						CreateProperties = tenantProps,
						UpdateProperties = roleProps
					},
				};
			}

			return this._metadata;
		}

		internal static string FormatDateTime(string value)
		{
			string result = null;
			if (!string.IsNullOrEmpty(value))
			{
				var birthday = DateTime.MinValue;
				// The general parse is tried first; the exact "d.M.yyyy" fallback accepts
				// single-digit day and month.
				if (!DateTime.TryParse(value, out birthday))
				{
					DateTime.TryParseExact(value, "d.M.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out birthday);
				}
				// DateTime.MinValue marks failure, because TryParseExact leaves it there when
				// parsing fails.
				if (birthday != DateTime.MinValue)
				{
					result = $"{birthday:yyyy-MM-dd}";
				}
			}
			return result;
		}

		private IEnumerable<PropertyValue> OrderUserProps(IEnumerable<PropertyValue> props)
		{
			// Family name, given name, birthdate, username and password come first in that order;
			// all other types follow alphabetically.
			return props.OrderBy(x =>
			{
				switch (x.Type)
				{
					case "family_name": return 0;
					case "given_name": return 1;
					case "birthdate": return 2;
					case "username": return 3;
					case "password": return 4;
					default: return 99;
				}
			}).ThenBy(x => x.Type);
		}
	}
}
