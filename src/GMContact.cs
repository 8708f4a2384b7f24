/*
 * Wraps the Google People API for one signed-in account, treating contact groups as folders and
 * contacts as records addressed by resource name. SetService must run first, because every later
 * request goes through the PeopleServiceService it builds. Folder and record calls send requests
 * and keep the last opened or created group and person in m_currentFolder and m_currentPerson.
 * SetFieldData and GetFieldData map flat, case-insensitive field names plus a type qualifier onto
 * the nested lists of a Person, so a caller edits a record in memory and then commits it with
 * SaveRecord. Some methods pass API errors on to the caller, while others catch them, record them
 * in lastError and return false, null or "!!ERROR!!".
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using Google.Apis.Auth.OAuth2;
using Google.Apis.PeopleService.v1;
using Google.Apis.Util;
using Google.Apis.PeopleService.v1.Data;
using Google.Apis.Services;

namespace DaldaLio
{
    /// <summary>
    /// Apart from the two static field masks, all state belongs to the instance: its service, its
    /// error holder and its current folder and person, so every call made through one instance
    /// shares them.
    /// </summary>
    class GMContact
	{
		/// <summary>
		/// Filled by the methods that catch their own errors. No method here clears it, so it keeps
		/// the most recent failure even after later calls succeed.
		/// </summary>
		public GMError lastError;
		/// <summary>
		/// Null until SetService builds it, and set back to null when SetService gets no
		/// credentials. Each request below dereferences it, so a call made while it is null throws
		/// NullReferenceException, which the non-throwing methods turn into a lastError entry.
		/// </summary>
		private PeopleServiceService service = null;
		private ContactGroup m_currentFolderParent = null;
		/// <summary>
		/// Replaced only by a successful OpenFolder or NewFolder. A failed call leaves the previous
		/// value in place, and GetCurrentFolder treats null here as an error.
		/// </summary>
		public ContactGroup m_currentFolder = null;
		/// <summary>
		/// Replaced by OpenRecord, which clears it first, and by SaveRecord, which stores the
		/// server's copy and may re-read it after adding a group membership.
		/// </summary>
		public Person m_currentPerson = null;

		public GMContact()
		{
			// Created in the constructor so the catch blocks can call SetError on it without a
			// null check.
			lastError = new GMError();
		}

		//Must be called before any other functions are called to set the
		//Google Service API application to use.
		public bool SetService (UserCredential credentials, string AppName)
		{

			try
			{
				// Null credentials are accepted: the instance is left with no service and the call
				// still reports success.
				if (credentials == null)
				{
					service = null;
					return true;
				}
				// Create Google Contacts API service.
				service = new PeopleServiceService(new BaseClientService.Initializer()
					{
						HttpClientInitializer = credentials,
						ApplicationName = AppName
					});
				if (service == null)
				{
					return false;
				}
			}
			catch (Exception ex)
			{
				throw;
			}

			return true;
		}


		/// <summary>
		/// Field mask sent with every full read (the batch get, OpenRecord and the re-read in
		/// SaveRecord), so the Person objects these return carry the lists GetFieldData reads.
		/// </summary>
		private static string PersonFieldsMask = "addresses,ageRanges,biographies,birthdays,braggingRights,coverPhotos,emailAddresses,events,genders,imClients,interests,locales,memberships,metadata,names,nicknames,occupations,organizations,phoneNumbers,photos,relations,relationshipInterests,relationshipStatuses,residences,skills,taglines,urls,userDefined";
		/// <summary>
		/// Mask sent when updating an existing contact. Fields missing from it, such as ageRanges,
		/// photos, relationshipInterests, relationshipStatuses, taglines and memberships, are not
		/// written by an update even if SetFieldData changed them on the Person.
		/// </summary>
		private static string UpdatePersonFieldsMask = "addresses,biographies,birthdays,braggingRights,emailAddresses,events,genders,imClients,interests,locales,names,nicknames,occupations,organizations,phoneNumbers,relations,residences,skills,urls,userDefined";



		/// <summary>
		/// Lists every contact group by following NextPageToken until the server stops returning
		/// one. Later pages are appended to the list object taken from the first response, so the
		/// caller gets that single list holding all pages in server order. API errors reach the
		/// caller.
		/// </summary>
		public IList<ContactGroup> GetFolderList()
		{
			IList<ContactGroup> cgl = null;
			
			try
			{
				// Define parameters of request.
				ContactGroupsResource.ListRequest request = service.ContactGroups.List();
				ListContactGroupsResponse response = request.Execute();
				cgl = response.ContactGroups;

				if (response.NextPageToken != null)
				{
					while (response.NextPageToken != null)
					{
						// Reuses the same request object and changes only the page token, so every
						// other parameter stays as it was on the first call.
						request.PageToken = response.NextPageToken;
						response = request.Execute();
						foreach (ContactGroup cg in response.ContactGroups)
						{
							cgl.Add(cg);
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw;
			}
	
			return cgl;
		}


		//Returns a list of all the Person records that are members of the specified folder,
		//or null if the folder has no members. Exceptions are passed on to the caller.
		public List<Person> GetRecordList(ContactGroup group)
		{
			// Stays null for a group with no members. Otherwise it is created just before the
			// first batch.
			List<Person> people = null;

			try
			{
				// Asks the server for as many member names as the group's cached MemberCount
				// reports, or 50 when that count is absent. The names the server returns then
				// drive the batch loop below, as members may have left since the group was read.
				int iList2Request = (int)(group.MemberCount == null ? 50 : group.MemberCount);
				ContactGroupsResource.GetRequest getRequest = service.ContactGroups.Get(group.ResourceName);
				getRequest.Fields = "";
				getRequest.MaxMembers = iList2Request;
				ContactGroup cgResponse = getRequest.Execute();

				// A MemberCount of zero returns null even if some names came back, so callers must
				// handle null rather than an empty list.
				if (cgResponse.MemberResourceNames == null || cgResponse.MemberCount == 0)
				{
					return null;
				}

				people = new List<Person>();
				IList<String> listNames = cgResponse.MemberResourceNames;
				// From here on, the number of names actually returned drives the loop, not
				// MemberCount.
				iList2Request = listNames.Count;
				List<string> newList = new List<string>(iList2Request);
				// ipos is the index of the first name in the current batch and x the offset within
				// it. iList2Request counts the names not yet sent.
				int ipos = 0, x;
				//Split up the list of records into lists of 50 and loop through them Batch retrieving each
				//list of 50 records.
				do
				{
					// Takes at most 50 names per batch, and fewer for the last one. With 120
					// names: ipos 0 takes 50, leaving 70; ipos 50 takes 50, leaving 20; ipos 100
					// takes 20, leaving -30, which ends the loop after three batch requests.
					for (x = 0; x < 50 && x < iList2Request; x++)
					{
						// Null entries are skipped, so a batch can hold fewer names than its slot
						// count.
						if (listNames[x + ipos] != null)
						{
							newList.Add(listNames[x + ipos]);
						}
					}

					// Each batch is a separate request using the full field mask. Results are
					// appended in response order, so people follows batch order.
					PeopleResource.GetBatchGetRequest request = service.People.GetBatchGet();
					request.ResourceNames = new Repeatable<String>(newList);
					request.PersonFields = PersonFieldsMask;

					GetPeopleResponse response = request.Execute();
					foreach (PersonResponse pr in response.Responses)
					{
						people.Add(pr.Person);
					}

					// Clearing lets newList be reused for the next batch; without it the earlier
					// names would be requested again.
					newList.Clear();
					ipos += 50;
					iList2Request -= 50;
				} while (iList2Request > 0);
			}
			catch (Exception ex)
			{
				throw;
			}

			return people;
		}

		//Retrieves the number of records in a specified folder.
		public int GetCount(ContactGroup group)
		{
			// -1 is only the starting value. Every path that returns normally sets it to the
			// member count or to 0.
			int iCount = -1;

			try
			{
				// Reads the group fresh from the server instead of using the MemberCount cached on
				// the passed object.
				ContactGroupsResource.GetRequest getRequest = service.ContactGroups.Get(group.ResourceName);

				try
				{
					ContactGroup cg = getRequest.Execute();
					// A group whose MemberCount is absent counts as empty.
					iCount = (cg.MemberCount == null ? 0 : (int)cg.MemberCount);
				}
				catch (Google.GoogleApiException gex)
				{
					// A group that no longer exists counts as 0 members instead of raising an
					// error; any other API failure is thrown on.
					if (gex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
					{
						iCount = 0;
					}
					else
					{
						throw gex;
					}
				}
				catch (Exception ex)
				{
					throw;
				}
			}
			catch (Exception ex)
			{
				throw;
			}

			return iCount;
		}


		//Returns the value of the specified property of a contact group as a string.
		//An unknown property name sets the lastError property and returns "!!ERROR!!".
		public string GetFolderProperty (ContactGroup folder, string propName)
		{
			string strReturn = "";

			try
			{
				// Matching ignores case, and some properties have several names, such as "id" and
				// "resourcename". A null propName throws NullReferenceException, which reaches the
				// caller.
				switch (propName.ToLower())
				{
					case "etag":
						strReturn = folder.ETag;
						break;
					case "id":
					case "resourcename":
						strReturn = folder.ResourceName;
						break;
					case "formattedname":
						strReturn = folder.FormattedName;
						break;
					case "grouptype":
						strReturn = folder.GroupType;
						break;
					case "membercount":
						// An absent count gives an empty string, not "0".
						strReturn = folder.MemberCount == null ? "" : folder.MemberCount.ToString();
						break;
					case "memberresourcenames":
						{
							// An absent or empty member list leaves the result as the empty
							// string.
							if (folder.MemberResourceNames == null || folder.MemberResourceNames.Count <= 0)
							{
								break;
							}
							// Joins member names with CRLF and no trailing separator: a group with
							// members A and B yields "A\r\nB".
							strReturn += folder.MemberResourceNames[0];
							for (int i = 1; i < folder.MemberResourceNames.Count; i++)
							{
								strReturn += "\r\n";
								strReturn += folder.MemberResourceNames[i];
							}
							break;
						}
					case "metadatadeleted":
					case "deleted":
						// An absent Deleted value reads as "false". Metadata itself must be
						// present; a null Metadata throws, and the exception reaches the caller.
						strReturn = (folder.Metadata.Deleted == null || folder.Metadata.Deleted == false) ? "false" : "true";
						break;
					case "metadataupdatetime":
					case "updated":
						strReturn = folder.Metadata.UpdateTime.ToString();
						break;
					case "name":
						strReturn = folder.Name;
						break;
					default:
						lastError.SetError("Invalid folder property name specified", GMErrors.INVALID_PARAM, propName);
						strReturn = "!!ERROR!!";
						break;
				}


			}
			catch (Google.GoogleApiException gex)
			{
				if (gex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
				{
					strReturn = "";
				}
				else
				{
					throw gex;
				}
			}
			catch (Exception ex)
			{
				throw;
			}

			return strReturn;
		}

		//Returns a specified folder object. folderID should be the resource name of the contact group
		//you want to open. This will set the m_currentFolder value to the folder that is being opened.
		//Returns null if the folder is not found.
		public ContactGroup OpenFolder(string folderID)
		{
			ContactGroup cg = null;

			try
			{
				// The ID is sent unchanged, so it must be the full contactGroups/ resource name.
				ContactGroupsResource.GetRequest getRequest = service.ContactGroups.Get(folderID);

				cg = getRequest.Execute();

				// Set only after Execute returns, so a not-found or failing call leaves the
				// previous current folder.
				m_currentFolder = cg;
			}
			catch (Google.GoogleApiException gex)
			{
				// Not found gives a null return; other API errors reach the caller. In neither
				// case is lastError set.
				if (gex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
				{
					cg = null;
				}
				else
				{
					throw gex;
				}
			}
			catch (Exception ex)
			{
				throw;
			}

			return cg;
		}

		//There is nothing to clear for contacts, this always returns true.
		public bool ClearDeletedRecords()
		{
			bool bReturn = false;
			try
			{
				return true;
			}
			catch (Google.GoogleApiException gex)
			{
				if (gex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
				{
					lastError.SetError("Could not locate the TRASH label for clearing.", GMErrors.FOLDER_NOT_EXIST, "");
				}
				else
				{
					lastError.SetError("Unknown error from Google API:", GMErrors.GENERAL_ERROR, gex.Message);
				}
			}
			catch (Exception ex)
			{
				throw;
			}

			return bReturn;
		}

		//Creates a new contact group with the given name and makes it the current folder.
		//This returns True if successful. If unsuccessful you can check the lastError property for an error string.
		//This routine does not throw an exception on error but instead the lastError property is set
		public bool NewFolder(ContactGroup folder, string folderName)
		{
			bool bReturn = false;
			
			try
			{
				// The folder argument is only recorded in m_currentFolderParent; the create
				// request carries the name alone.
				m_currentFolderParent = folder;

				ContactGroup content = new ContactGroup();
				content.Name = folderName;
				CreateContactGroupRequest createRequest = new CreateContactGroupRequest();
				createRequest.ContactGroup = content;
				ContactGroupsResource.CreateRequest request = service.ContactGroups.Create(createRequest);

				// The group the server returns, with its assigned resource name, becomes the
				// current folder. On failure the previous current folder stays.
				m_currentFolder = request.Execute();

				bReturn = true;
			}
			catch (Exception ex)
			{
				// Every failure, including a null service, ends up here as GENERAL_ERROR with the
				// exception message.
				lastError.SetError("Exception creating a new folder", GMErrors.GENERAL_ERROR, ex.Message);
			}

			return bReturn;
		}

		//Call this function to get an object for the currently active folder.
		//This routine does not throw an exception on error but instead the lastError property is set
		public ContactGroup GetCurrentFolder()
		{
			// No server call is made: this returns the object as OpenFolder or NewFolder left it,
			// so values such as MemberCount reflect that moment.
			if (m_currentFolder == null)
			{
				lastError.SetError("No current label folder in memory.", GMErrors.GENERAL_ERROR, "");
				return null;
			}

			return m_currentFolder;
		}

		//Returns a Person object of the specified record. recordID should be the value of the
		//ResourceName property of the object you want to retrieve and open.
		//This routine does not throw an exception on error but instead the lastError property is set
		public Person OpenRecord(string personID)
		{
			try
			{
				// A failed open leaves no current person, so the caller gets null.
				m_currentPerson = null;
				// Requests the full field mask so that later GetFieldData calls find the lists
				// populated.
				PeopleResource.GetRequest getRequest = service.People.Get(personID);
				getRequest.PersonFields = PersonFieldsMask;
				m_currentPerson = getRequest.Execute();
				if (m_currentPerson == null)
				{
					lastError.SetError("No event found with that record ID", GMErrors.GENERAL_ERROR, "");
				}
			}
			catch (Exception ex)
			{
				// On any exception m_currentPerson is still null from the reset above, so the
				// method returns null.
				lastError.SetError("Exception opening the record", GMErrors.GENERAL_ERROR, ex.Message);
			}

			return m_currentPerson;
		}

		//Creates a new empty Person object. To store it call SaveRecord with newRecord set to true.
		//This routine does not throw an exception on error but instead the lastError property is set
		public Person NewRecord ()
		{
			Person cntct = null;
			try
			{
				// The new Person has no ResourceName yet; SaveRecord with newRecord true stores
				// the one in the create response.
				cntct = new Person();
			}
			catch (Exception ex)
			{
				lastError.SetError("Exception creating a new record", GMErrors.GENERAL_ERROR, ex.Message);
				return null;
			}
			return cntct;
		}

		//Returns a true of false if the contact exists or does not exist.
		public bool RecordExists (string recordID)
		{
			bool bReturn = false;

			try
			{
				PeopleResource.GetRequest getRequest = service.People.Get(recordID);
				// Only the names field is requested, because existence is judged by the returned
				// ResourceName alone.
				getRequest.PersonFields = "names";
				Person cntct = null;
				try
				{
					cntct = getRequest.Execute();
					// The comparison is exact and case-sensitive, so an ID that differs in any
					// character from the server's form reports false.
					if (cntct != null && cntct.ResourceName == recordID)
					{
						bReturn = true;
					}
				}
				catch(Google.GoogleApiException ex) when (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
				{
					//Contact does not exist. Eat exception.
				}
			}
			catch (Exception ex)
			{
				// Errors other than not-found, including a null service, set lastError and report
				// false, so false alone does not mean the record is absent.
				lastError.SetError("Exception while testing for record existence", GMErrors.GENERAL_ERROR, ex.Message);
			}

			return bReturn;
		}

		//Deletes a contact from the system. Pass in the resource name of the contact you want to delete.
		//The bPermanent flag is not used.
		//This routine does not throw an exception on error but instead the lastError property is set
		public bool DeleteRecord (string recordID, bool bPermanent)
		{
			bool bReturn = false;

			try
			{
				// recordID must be the full resource name. Any API error, not-found included,
				// returns false with lastError set.
				PeopleResource.DeleteContactRequest deleteRequest = service.People.DeleteContact(recordID);
				deleteRequest.Execute();
				bReturn = true;
			}
			catch (Exception ex)
			{
				lastError.SetError("Exception deleting a record", GMErrors.GENERAL_ERROR, ex.Message);
			}

			return bReturn;
		}

		//Saves a Person to the Google Contacts server and commits any changes. Pass in a new Person object created from the
		//NewRecord call with newRecord set to true if you are creating a new record, or a Person object retrieved with
		//OpenRecord and changed if this is an existing record. The contact is added to the parent ContactGroup if it is
		//not a member yet. The optParams argument is not used. This returns the resource name of the contact that was
		//created or modified if successful or "!!ERROR!!" on failure with the lastError property set with an error string.
		//This routine does not throw an exception on error but instead the lastError property is set
		public string SaveRecord(Person cntct, ContactGroup parent, string optParams, bool newRecord)
		{
			string strReturn = "!!ERROR!!";

			try
			{
				Person response = null;

				// newRecord alone picks the call; the Person's ResourceName is not checked.
				if (newRecord)
				{
					PeopleResource.CreateContactRequest updateRequest = service.People.CreateContact(cntct);
					response = updateRequest.Execute();
				}
				else
				{
					// The update targets cntct.ResourceName, so the Person must come from a read
					// such as OpenRecord. Only the fields in UpdatePersonFieldsMask are written.
					PeopleResource.UpdateContactRequest updateRequest = service.People.UpdateContact(cntct, cntct.ResourceName);
					updateRequest.UpdatePersonFields = UpdatePersonFieldsMask;
					response = updateRequest.Execute();
				}

				if (response != null)
				{
					// The resource name is stored before the membership step, so an exception
					// there still returns this name while lastError is set. A caller has to check
					// lastError too, not just the return value.
					strReturn = response.ResourceName;
					m_currentPerson = response;

					//Search the contact record for a label (ContactGroupMember) with a matching ID 
					//to the passed in ContactGroup argument and if not found add it
					string sId = parent.ResourceName;
					sId = sId.Replace("contactGroups/", "");
					bool bMatched = false;
					foreach (var mbrshp in m_currentPerson.Memberships)
					{
						if(mbrshp.ContactGroupMembership != null)
							if (mbrshp.ContactGroupMembership.ContactGroupId == sId)
							{
								bMatched = true;
							}
					}

					//If not found the add it to the contact record
					if (bMatched == false)
					{
						// Adds the saved contact to the parent group with a separate
						// ModifyContactGroupMembers call, since memberships are not part of
						// UpdatePersonFieldsMask.
						ModifyContactGroupMembersRequest mcgm = new ModifyContactGroupMembersRequest();
						mcgm.ResourceNamesToAdd = new List<string>() { m_currentPerson.ResourceName };

						ContactGroupsResource.MembersResource.ModifyRequest mcgr = service.ContactGroups.Members.Modify(mcgm, parent.ResourceName);
						var cgm = mcgr.Execute();
						// Success requires a non-null response with no NotFoundResourceNames.
						// Otherwise m_currentPerson keeps the copy from before the membership
						// change, and no error is recorded.
						if (cgm != null && cgm.NotFoundResourceNames == null)
						{
							// Pauses one second, then replaces m_currentPerson with a fresh copy
							// read under the full mask, so its Memberships include the new group.
							System.Threading.Thread.Sleep(1000);
							//update the local copy of the contact record
							PeopleResource.GetRequest getRequest = service.People.Get(m_currentPerson.ResourceName);
							getRequest.PersonFields = PersonFieldsMask;
							m_currentPerson = getRequest.Execute();
						}
					}
				}
				else
				{
					lastError.SetError("Failed to create or update contact", GMErrors.FOLDER_NOT_EXIST, "");
					strReturn = "!!ERROR!!";
				}

			}
			catch (Exception ex)
			{
				lastError.SetError("Exception saving the record", GMErrors.GENERAL_ERROR, ex.Message);
			}

			return strReturn;
		}

		
        //Pass in an m_field value and the value to store along with the entry object to be modified and this
        //will call the appropriate underlying function in the entry to store the value.
        //This routine does not throw an exception on error but instead the lastError property is set


		private bool SetImClients (ref IList<ImClient> ims, string field, string value, string type) 
		{
			// Edits the first entry in ims whose Type equals type (ignoring case), or a new entry
			// of that type when none matches, then puts it at the end of the list: editing "home"
			// in [home, work] leaves [work, home]. ims is changed in place; the ref lets
			// SetFieldData pass a new list that it then stores on the Person.
			bool bReturn = true;
			try
			{
				ImClient im = null;
				int ii = -1;
				if (ims.Count == 0)
				{
					im = new ImClient();
					im.Type = type;
				}
				else
				{
					foreach (ImClient e in ims)
					{
						// Entries with no Type never match here, so a type absent from the list
						// always adds a new entry.
						if (e.Type != null && e.Type.ToLower() == type.ToLower())
						{
							im = e;
							ii = ims.IndexOf(e);
							break;
						}
					}
					if (im == null)
					{
						im = new ImClient();
						im.Type = type;
					}
				}

				// An unknown field returns false before the list is touched, so nothing is added.
				switch (field.ToLower())
				{
					case "improtocolformatted":
						im.FormattedProtocol = value;
						break;
					case "imprimary":
						// Sets Primary on the entry's Metadata object, made for a new entry, and
						// converts the text with Convert.ToBoolean, so only "true" or "false" in
						// any case is accepted.
						if (im.Metadata == null)
							im.Metadata = new FieldMetadata();
						im.Metadata.Primary = Convert.ToBoolean(value);
						break;
					case "improtocol":
						im.Protocol = value;
						break;
					case "imusername":
						im.Username = value;
						break;
					default:
						lastError.SetError("Invalid field name specified", GMErrors.INVALID_PARAM, field);
						return false;
				}
				// ii below zero marks a new entry. Otherwise the old position is removed before
				// appending, so the same entry never appears twice.
				if (ii < 0)
				{
					ims.Add(im);
				}
				else
				{
					ims.RemoveAt(ii);
					ims.Add(im);
				}
			}
			catch (Exception ex)
			{
				throw;
			}

			return bReturn;
		}

		/// <summary>
		/// Follows the same select, edit and append pattern as SetImClients, except that an address
		/// with no Type stands for "work". When "work" is requested, an untyped entry earlier in
		/// the list wins over a later typed one.
		/// </summary>
		private bool SetAddress (ref IList<Address> addrs, string field, string value, string type)
		{
			bool bReturn = true;

			try
			{
				Address addr = null;
				int ii = -1;
				if (addrs.Count == 0)
				{
					addr = new Address();
					addr.Type = type;
				}
				else
				{
					foreach (Address e in addrs)
					{
						if (e.Type == null && type.ToLower() == "work")
						{
							addr = e;
							ii = addrs.IndexOf(e);
							break;
						}
						if (e.Type != null && e.Type.ToLower() == type.ToLower())
						{
							addr = e;
							ii = addrs.IndexOf(e);
							break;
						}
					}
					if (addr == null)
					{
						addr = new Address();
						addr.Type = type;
					}
				}

				// addressformatted and addressformattedvalue are routed here by SetFieldData but
				// have no case, so they fail with INVALID_PARAM. FormattedValue is only set by the
				// rebuild below.
				switch (field.ToLower())
				{
					case "addressstreet":
						addr.StreetAddress = value;
						break;
					case "addresscity":
						addr.City = value;
						break;
					case "addressstate":
					case "addressregion":
						addr.Region = value;
						break;
					case "addressextended":
						addr.ExtendedAddress = value;
						break;
					case "addresszip":
					case "addresspostalcode":
						addr.PostalCode = value;
						break;
					case "addresscountry":
						addr.Country = value;
						break;
					case "addresscountrycode":
						addr.CountryCode = value;
						break;
					case "addresspobox":
						addr.PoBox = value;
						break;
					default:
						lastError.SetError("Invalid field name specified", GMErrors.INVALID_PARAM, field);
						return false;
				}

				// Rebuilds FormattedValue after every single-field change from street, optional
				// extended line, city, region and postal code; country and PO box are left out.
				// Street "1 Main St", city "Town", region "ST" and postal code "12345" with no
				// extended line give "1 Main St\nTown, ST 12345". Unset parts still leave their
				// separators, so an address with only a street reads "1 Main St\n,  ".
				string sAddr = string.Format("{0}{1}\n{2}{3}{4}", addr.StreetAddress, !string.IsNullOrEmpty(addr.ExtendedAddress) ? "\n" + addr.ExtendedAddress : "", addr.City, ", " + addr.Region, " " + addr.PostalCode);
				addr.FormattedValue = sAddr;
				if (ii < 0)
				{
					addrs.Add(addr);
				}
				else
				{
					addrs.RemoveAt(ii);
					addrs.Add(addr);
				}
			}
			catch (Exception ex)
			{
				throw;
			}

			return bReturn;
		}


		/// <summary>
		/// Only the first entry in names is edited, and it is removed and added back, so a list
		/// with one name stays one entry long. A new Name is made only when the list is empty.
		/// </summary>
		private bool SetName (ref IList<Name> names, string field, string value, string type)
		{
			bool bReturn = true;
			
			try
			{
				Name nm = null;
				if (names.Count == 0)
				{
					nm = new Name();
				}
				else
				{
					nm = names[0];
				}
				// An unknown field returns false before the list is changed.
				switch (field.ToLower())
				{
					case "displayname":
						nm.DisplayName = value;
						break;
					case "displaynamelastfirst":
						nm.DisplayNameLastFirst = value;
						break;
					case "familyname":
						nm.FamilyName = value;
						break;
					case "givenname":
						nm.GivenName = value;
						break;
					case "prefix":
						nm.HonorificPrefix = value;
						break;
					case "suffix":
						nm.HonorificSuffix = value;
						break;
					case "middlename":
						nm.MiddleName = value;
						break;
					default:
						lastError.SetError("Invalid field name specified", GMErrors.INVALID_PARAM, field);
						return false;
				}
				if (names.Count > 0)
				{
					names.RemoveAt(0);
				}
				names.Add(nm);
			}
			catch (Exception ex)
			{
				throw;
			}

			return bReturn;

		}

		/// <summary>
		/// Matches like SetAddress, with an untyped entry standing for "work". An empty type gives
		/// a new entry the Type "Work". An empty type matches only an entry whose Type is itself
		/// empty, so such a call usually adds a new organization.
		/// </summary>
		private bool SetOrganization (ref IList<Organization> orgs, string field, string value, string type)
		{
			bool bReturn = true;

			try
			{
				Organization org = null;
				int ii = -1;
				if (orgs.Count == 0)
				{
					org = new Organization();
					org.Type = type == "" ? "Work" : type;
				}
				else
				{
					foreach (Organization e in orgs)
					{
						if (e.Type == null && type.ToLower() == "work")
						{
							org = e;
							ii = orgs.IndexOf(e);
							break;
						}
						if (e.Type != null && e.Type.ToLower() == type.ToLower())
						{
							org = e;
							ii = orgs.IndexOf(e);
							break;
						}
					}
					if (org == null)
					{
						org = new Organization();
						org.Type = type == "" ? "Work" : type;
					}
				}
				switch (field.ToLower())
				{
					case "organizationiscurrent":
						// Convert.ToBoolean accepts only "true" or "false" in any case. Other text
						// throws FormatException, which SetFieldData records.
						org.Current = Convert.ToBoolean(value);
						break;
					case "organizationdepartment":
						org.Department = value;
						break;
					case "organizationdomain":
						org.Domain = value;
						break;
					case "organizationenddate":
						{
							Google.Apis.PeopleService.v1.Data.Date date = new Google.Apis.PeopleService.v1.Data.Date();
							// Convert.ToDateTime parses with the current culture. Only day, month
							// and year are kept; any time part is dropped.
							DateTime dt = Convert.ToDateTime(value);
							date.Day = dt.Day; date.Month = dt.Month; date.Year = dt.Year;
							org.EndDate = date;
						}
						break;
					case "organizationjobdescription":
						org.JobDescription = value;
						break;
					case "organizationlocation":
						org.Location = value;
						break;
					case "organizationname":
						org.Name = value;
						break;
					case "organizationstartdate":
						{
							Google.Apis.PeopleService.v1.Data.Date date = new Google.Apis.PeopleService.v1.Data.Date();
							DateTime dt = Convert.ToDateTime(value);
							date.Day = dt.Day; date.Month = dt.Month; date.Year = dt.Year;
							org.StartDate = date;
						}
						break;
					case "organizationsymbol":
						org.Symbol = value;
						break;
					case "organizationtitle":
						org.Title = value;
						break;
					default:
						lastError.SetError("Invalid field name specified", GMErrors.INVALID_PARAM, field);
						return false;
				}
				if (ii < 0)
				{
					orgs.Add(org);
				}
				else
				{
					orgs.RemoveAt(ii);
					orgs.Add(org);
				}
			}
			catch (Exception ex)
			{
				throw;
			}

			return bReturn;
		}

		/// <summary>
		/// Routes a case-insensitive field name to the list on cntct that holds it and writes value
		/// there, with type choosing among entries where a field can have several. An empty value
		/// changes nothing and still returns true. Changes stay in memory until SaveRecord. Returns
		/// false with lastError set for an unknown field, a refusal from a helper, or any
		/// exception.
		/// </summary>
		public bool SetFieldData(Person cntct, string field, string value, string type)
		{
			bool bReturn = true;
			try
			{

				// These locals carry each list to its helper by ref. For a Person without the list
				// they start as new lists, which are attached only if the helper succeeds.
				IList<Address> addrs = null;
				IList<Name> names = null;
				IList<Organization> orgs = null;
				IList<ImClient> ims = null;

				switch (field.ToLower())
				{
						//These fields are read/write
					case "etag":
						cntct.ETag = value;
						break;

						//These fields are read only
					case "id":
					// Read-only names record READONLY_PROPERTY but leave bReturn true, so the
					// caller sees success and only lastError shows the refusal.
					case "resourcename":
						lastError.SetError("This field is read-only.", GMErrors.READONLY_PROPERTY, field);
						break;

						//These fields are handled internally as a list and therefore are multi-level structures
					case "addressstreet":
					case "addressextended":
					case "addresscity":
					case "addressstate":
					case "addresszip":
					case "addresscountry":
					case "addresscountrycode":
					case "addresspobox":
					case "addressregion":
					case "addresspostalcode":
					case "addressformatted":
					case "addressformattedvalue":
						// Missing Addresses get a new list, attached only after SetAddress
						// succeeds, so a refused field does not leave an empty list on the Person.
						if (value != "")
						{
							if (cntct.Addresses == null)
							{
								addrs = new List<Address>();
							}
							else
							{
								addrs = cntct.Addresses;
							}
							bReturn = SetAddress(ref addrs, field, value, type);
							if (!bReturn)
							{
								break;
							}
							cntct.Addresses = addrs;
						}
						break;
					case "agerange":
					case "ageranges":
						if (value != "")
						{
							if (cntct.AgeRanges != null)
							{
								// Age range, like gender, occupation, photo, skill and tagline
								// below, keeps one value: the first entry is overwritten and any
								// later entries stay as they are.
								if (cntct.AgeRanges.Count == 0)
								{
									cntct.AgeRanges.Add(new AgeRangeType() { AgeRange = value });
								}
								else
								{
									cntct.AgeRanges[0].AgeRange = value;
								}
							}
							else
							{
								cntct.AgeRanges = new List<AgeRangeType>();
								cntct.AgeRanges.Add(new AgeRangeType() { AgeRange = value });
							}
						}
						break;
					case "body":
					case "biographies":
						if (value != "")
						{
							if (cntct.Biographies != null)
							{
								if (cntct.Biographies.Count == 0)
								{
									// type is stored as the biography's ContentType, which
									// GetFieldData reads back under "bodytype".
									cntct.Biographies.Add(new Biography() { ContentType = type, Value = value });
								}
								else
								{
									cntct.Biographies[0].ContentType = type;
									cntct.Biographies[0].Value = value;
								}
							}
							else
							{
								cntct.Biographies = new List<Biography>();
								cntct.Biographies.Add(new Biography() { ContentType = type, Value = value });
							}
						}
						break;
					case "birthday":
						if (value != "")
						{
							// The text is parsed with Convert.ToDateTime in the current culture,
							// so unreadable text throws and is recorded as an exception. The
							// original text is kept in Text beside the parsed Date, and
							// GetFieldData prefers the Date.
							Google.Apis.PeopleService.v1.Data.Date date = null;
							
							//Add a birthday:
							DateTime dt = Convert.ToDateTime(value);
							if (cntct.Birthdays != null)
							{
								if (cntct.Birthdays.Count == 0)
								{
									date = new Google.Apis.PeopleService.v1.Data.Date();
									date.Day = dt.Day;
									date.Month = dt.Month;
									date.Year = dt.Year;
									cntct.Birthdays.Add(new Birthday() { Text = value, Date = date });
								}
								else
								{
									date = new Google.Apis.PeopleService.v1.Data.Date();
									date.Day = dt.Day;
									date.Month = dt.Month;
									date.Year = dt.Year;
									cntct.Birthdays[0].Text = value;
									cntct.Birthdays[0].Date = date;
								}
							}
							else
							{
								cntct.Birthdays = new List<Birthday>();
								date = new Google.Apis.PeopleService.v1.Data.Date();
								date.Day = dt.Day;
								date.Month = dt.Month;
								date.Year = dt.Year;
								cntct.Birthdays.Add(new Birthday() { Date = date, Text = value });
							}
						}
						break;
					case "braggingrights":
						if (value != "")
						{
							// Bragging rights, interests and locales append a new entry on every
							// call instead of replacing one, while GetFieldData returns only the
							// first.
							if (cntct.BraggingRights != null)
							{
								cntct.BraggingRights.Add(new BraggingRights() { Value = value });
							}
							else
							{
								cntct.BraggingRights = new List<BraggingRights>();
								cntct.BraggingRights.Add(new BraggingRights() { Value = value });
							}
						}
						break;
					case "emailaddress":
						if (value != "")
						{
							if (cntct.EmailAddresses != null)
							{
								if (cntct.EmailAddresses.Count > 0)
								{
									EmailAddress email = null;
									int ii = -1;
									// Finds the first address whose Type matches ignoring case,
									// with an untyped address standing for "work". The updated
									// entry is moved to the end of the list.
									foreach (EmailAddress e in cntct.EmailAddresses)
									{
										if (e.Type == null && type.ToLower() == "work")
										{
											email = e;
											ii = cntct.EmailAddresses.IndexOf(email);
											break;
										}
										if (e.Type != null && e.Type.ToLower() == type.ToLower())
										{
											email = e;
											ii = cntct.EmailAddresses.IndexOf(email);
											break;
										}
									}
									if (email == null)
									{
										email = new EmailAddress();
										email.Type = type;
									}
									email.Value = value;
									if (ii >= 0)
									{
										cntct.EmailAddresses.RemoveAt(ii);
									}
									cntct.EmailAddresses.Add(email);
								}
								else
								{
									EmailAddress email = new EmailAddress();
									email.Type = type;
									email.Value = value;
									cntct.EmailAddresses.Add(email);
								}
							}
							else
							{
								cntct.EmailAddresses = new List<EmailAddress>();
								// Only the first address, created together with the list, also
								// gets DisplayName set to the address.
								cntct.EmailAddresses.Add(new EmailAddress() { Value = value, DisplayName = value, Type = type });
							}
						}
						break;
					case "eventdate":
						if (value != "")
						{
							Google.Apis.PeopleService.v1.Data.Date date = null;
							date = new Google.Apis.PeopleService.v1.Data.Date();
							DateTime dt = Convert.ToDateTime(value);
							date.Year = dt.Year; date.Month = dt.Month; date.Day = dt.Day;
							if (cntct.Events == null)
							{
								cntct.Events = new List<Event>();
							}
							// Removes the first event of this type, then appends a new one with
							// just Date and Type, so other fields of the old event are dropped.
							// The break right after Remove stops the foreach before it continues
							// over the changed list.
							foreach (var ev in cntct.Events)
							{
								if (ev.Type != null && ev.Type.ToLower() == type.ToLower())
								{
									cntct.Events.Remove(ev);
									break;
								}
							}
							cntct.Events.Add(new Event() { Date = date, Type = type });
						}
						break;
					case "gender":
						if (value != "")
						{
							if (cntct.Genders != null)
							{
								if (cntct.Genders.Count > 0)
								{
									cntct.Genders[0].Value = value;
								}
								else
								{
									cntct.Genders.Add(new Gender() { Value = value });
								}
							}
							else
							{
								cntct.Genders = new List<Gender>();
								cntct.Genders.Add(new Gender() { Value = value });
							}
						}
						break;
					case "improtocolformatted":
					case "imprimary":
					case "improtocol":
					case "imusername":
						if (value != "")
						{
							if (cntct.ImClients != null)
							{
								ims = cntct.ImClients;
							}
							else
							{
								ims = new List<ImClient>();
							}
							bReturn = SetImClients(ref ims, field, value, type);
							if (!bReturn)
							{
								break;
							}
							cntct.ImClients = ims;
						}
						break;
					case "interests":
						if (value != "")
						{
							if (cntct.Interests != null)
							{
								cntct.Interests.Add(new Interest() { Value = value });
							}
							else
							{
								cntct.Interests = new List<Interest>();
								cntct.Interests.Add(new Interest() { Value = value });
							}
						}
						break;
					case "locales":
						if (value != "")
						{
							if (cntct.Locales != null)
							{
								cntct.Locales.Add(new Locale() { Value = value });
							}
							else
							{
								cntct.Locales = new List<Locale>();
								cntct.Locales.Add(new Locale() { Value = value });
							}
						}
						break;
					case "domainmembership":
					case "contactgroupmembership":
						// Group membership changes only through SaveRecord's parent argument, not
						// here.
						lastError.SetError("This field is read-only.", GMErrors.READONLY_PROPERTY, field);
						break;
					case "displayname":
					case "displaynamelastfirst":
					case "familyname":
					case "givenname":
					case "prefix":
					case "suffix":
					case "middlename":
						if (value != "")
						{
							if (cntct.Names != null)
							{
								names = cntct.Names;
							}
							else
							{
								names = new List<Name>();
							}
							bReturn = SetName(ref names, field, value, type);
							if (!bReturn)
							{
								break;
							}
							cntct.Names = names;
						}
						break;
					case "nickname":
						if (value != "")
						{
							if (cntct.Nicknames != null)
							{
								if (cntct.Nicknames.Count > 0)
								{
									Nickname nn = null;
									int ii = -1;
									foreach (Nickname e in cntct.Nicknames)
									{
										// For nicknames, an untyped entry stands for "default"
										// rather than "work".
										if (e.Type == null && type.ToLower() == "default")
										{
											nn = e;
											ii = cntct.Nicknames.IndexOf(nn);
											break;
										}
										if (e.Type != null && e.Type.ToLower() == type.ToLower())
										{
											nn = e;
											ii = cntct.Nicknames.IndexOf(nn);
											break;
										}
									}
									if (nn == null)
									{
										nn = new Nickname();
										nn.Type = type;
									}
									nn.Value = value;
									if (ii >= 0)
									{
										cntct.Nicknames.RemoveAt(ii);
									}
									cntct.Nicknames.Add(nn);
								}
								else
								{
									Nickname nn = new Nickname();
									nn.Type = type;
									nn.Value = value;
									cntct.Nicknames.Add(nn);
								}
							}
							else
							{
								Nickname nn = new Nickname();
								nn.Type = type;
								nn.Value = value;
								cntct.Nicknames = new List<Nickname>();
								cntct.Nicknames.Add(nn);
							}
						}
						break;
					case "occupation":
						if (value != "")
						{
							if (cntct.Occupations != null)
							{
								if (cntct.Occupations.Count > 0)
								{
									cntct.Occupations[0].Value = value;
								}
								else
								{
									cntct.Occupations.Add(new Occupation() { Value = value });
								}
							}
							else
							{
								cntct.Occupations = new List<Occupation>();
								cntct.Occupations.Add(new Occupation() { Value = value });
							}
						}
						break;
					case "organizationiscurrent":
					case "organizationdepartment":
					case "organizationdomain":
					case "organizationenddate":
					case "organizationjobdescription":
					case "organizationlocation":
					case "organizationname":
					case "organizationstartdate":
					case "organizationsymbol":
					case "organizationtitle":
						if (value != "")
						{
							if (cntct.Organizations != null)
							{
								orgs = cntct.Organizations;
							}
							else
							{
								orgs = new List<Organization>();
							}
							bReturn = SetOrganization(ref orgs, field, value, type);
							if (!bReturn)
							{
								break;
							}
							cntct.Organizations = orgs;
						}
						break;
					case "phonenumber":
						if (value != "")
						{
							if (cntct.PhoneNumbers != null)
							{
								if (cntct.PhoneNumbers.Count > 0)
								{
									PhoneNumber pn = null;
									int ii = -1;
									foreach (PhoneNumber e in cntct.PhoneNumbers)
									{
										// Phone numbers, relations and URLs match only typed
										// entries, so an untyped entry is never replaced, and a
										// new typed one is added beside it.
										if (e.Type != null && e.Type.ToLower() == type.ToLower())
										{
											pn = e;
											ii = cntct.PhoneNumbers.IndexOf(pn);
											break;
										}
									}
									if (pn == null)
									{
										pn = new PhoneNumber();
										pn.Type = type;
									}
									pn.Value = value;
									if (ii >= 0)
									{
										cntct.PhoneNumbers.RemoveAt(ii);
									}
									cntct.PhoneNumbers.Add(pn);
								}
								else
								{
									PhoneNumber pn = new PhoneNumber();
									pn.Type = type;
									pn.Value = value;
									cntct.PhoneNumbers.Add(pn);
								}
							}
							else
							{
								cntct.PhoneNumbers = new List<PhoneNumber>();
								cntct.PhoneNumbers.Add(new PhoneNumber() { Value = value, Type = type });
							}
						}
						break;
					case "photourl":
						if (value != "")
						{
							if (cntct.Photos != null)
							{
								if (cntct.Photos.Count > 0)
								{
									// Overwrites the first photo's Url. Photos are not in
									// UpdatePersonFieldsMask, so saving an existing record does
									// not send this change; the same holds for age range,
									// relationship interest and status, and tagline.
									cntct.Photos[0].Url = value;
								}
								else
								{
									cntct.Photos.Add(new Photo() { Url = value });
								}
							}
							else
							{
								cntct.Photos = new List<Photo>();
								cntct.Photos.Add(new Photo() { Url = value });
							}
						}
						break;
					case "relation":
						if (value != "")
						{
							if (cntct.Relations != null)
							{
								if (cntct.Relations.Count > 0)
								{
									Relation re = null;
									int ii = -1;
									foreach (Relation e in cntct.Relations)
									{
										if (e.Type != null && e.Type.ToLower() == type.ToLower())
										{
											re = e;
											ii = cntct.Relations.IndexOf(re);
											break;
										}
									}
									if (re == null)
									{
										re = new Relation();
										re.Type = type;
									}
									re.Person = value;
									if (ii >= 0)
									{
										cntct.Relations.RemoveAt(ii);
									}
									cntct.Relations.Add(re);
								}
								else
								{
									Relation re = new Relation();
									re.Type = type;
									re.Person = value;
									cntct.Relations.Add(re);
								}
							}
							else
							{
								cntct.Relations = new List<Relation>();
								cntct.Relations.Add(new Relation() { Person = value, Type = type });
							}
						}
						break;
					case "relationshipinterest":
						if (value != "")
						{
							if (cntct.RelationshipInterests != null)
							{
								if (cntct.RelationshipInterests.Count > 0)
								{
									cntct.RelationshipInterests[0].Value = value;
								}
								else
								{
									cntct.RelationshipInterests.Add(new RelationshipInterest() { Value = value });
								}
							}
							else
							{
								cntct.RelationshipInterests = new List<RelationshipInterest>();
								cntct.RelationshipInterests.Add(new RelationshipInterest() { Value = value });
							}
						}
						break;
					case "relationshipstatus":
						if (value != "")
						{
							if (cntct.RelationshipStatuses != null)
							{
								if (cntct.RelationshipStatuses.Count > 0)
								{
									cntct.RelationshipStatuses[0].Value = value;
								}
								else
								{
									cntct.RelationshipStatuses.Add(new RelationshipStatus() { Value = value });
								}
							}
							else
							{
								cntct.RelationshipStatuses = new List<RelationshipStatus>();
								cntct.RelationshipStatuses.Add(new RelationshipStatus() { Value = value });
							}
						}
						break;
					case "residences":
						if (value != "")
						{
							if (cntct.Residences != null)
							{
								if (cntct.Residences.Count > 0)
								{
									cntct.Residences[0].Value = value;
								}
								else
								{
									cntct.Residences.Add(new Residence() { Value = value });
								}
							}
							else
							{
								cntct.Residences = new List<Residence>();
								// Only the entry created together with a new list is marked
								// Current; later edits change Value alone.
								cntct.Residences.Add(new Residence() { Value = value, Current = true });
							}
						}
						break;
					case "skill":
						if (value != "")
						{
							if (cntct.Skills != null)
							{
								if (cntct.Skills.Count > 0)
								{
									cntct.Skills[0].Value = value;
								}
								else
								{
									cntct.Skills.Add(new Skill() { Value = value });
								}
							}
							else
							{
								cntct.Skills = new List<Skill>();
								cntct.Skills.Add(new Skill() { Value = value });
							}
						}
						break;
					case "tagline":
						if (value != "")
						{
							if (cntct.Taglines != null)
							{
								if (cntct.Taglines.Count > 0)
								{
									cntct.Taglines[0].Value = value;
								}
								else
								{
									cntct.Taglines.Add(new Tagline() { Value = value });
								}
							}
							else
							{
								cntct.Taglines = new List<Tagline>();
								cntct.Taglines.Add(new Tagline() { Value = value });
							}
						}
						break;
					case "url":
						if (value != "")
						{
							if (cntct.Urls != null)
							{
								if (cntct.Urls.Count > 0)
								{
									Google.Apis.PeopleService.v1.Data.Url url = null;
									int ii = -1;
									foreach (Google.Apis.PeopleService.v1.Data.Url e in cntct.Urls)
									{
										if (e.Type != null && e.Type.ToLower() == type.ToLower())
										{
											url = e;
											ii = cntct.Urls.IndexOf(url);
											break;
										}
									}
									if (url == null)
									{
										url = new Google.Apis.PeopleService.v1.Data.Url();
										url.Type = type;
									}
									url.Value = value;
									if (ii >= 0)
									{
										cntct.Urls.RemoveAt(ii);
									}
									cntct.Urls.Add(url);
								}
								else
								{
									Google.Apis.PeopleService.v1.Data.Url url = new Google.Apis.PeopleService.v1.Data.Url();
									url.Type = type;
									url.Value = value;
									cntct.Urls.Add(url);
								}
							}
							else
							{
								cntct.Urls = new List<Google.Apis.PeopleService.v1.Data.Url>();
								cntct.Urls.Add(new Google.Apis.PeopleService.v1.Data.Url() { Value = value, Type = type });
							}
						}
						break;
					case "userdefined":
						if (value != "")
						{
							if (cntct.UserDefined != null)
							{
								if (cntct.UserDefined.Count > 0)
								{
									UserDefined ud = null;
									int ii = -1;
									foreach (UserDefined e in cntct.UserDefined)
									{
										// For user-defined fields, type is the key: type "Team"
										// with value "Blue" updates the entry whose key equals
										// team ignoring case, or adds one with Key "Team" and
										// Value "Blue".
										if (e.Key.ToLower() == type.ToLower())
										{
											ud = e;
											ii = cntct.UserDefined.IndexOf(ud);
											break;
										}
									}
									if (ud == null)
									{
										ud = new UserDefined();
										ud.Key = type;
									}
									ud.Value = value;
									if (ii >= 0)
									{
										cntct.UserDefined.RemoveAt(ii);
									}
									cntct.UserDefined.Add(ud);
								}
								else
								{
									UserDefined ud = new UserDefined();
									ud.Key = type;
									ud.Value = value;
									cntct.UserDefined.Add(ud);
								}
							}
							else
							{
								cntct.UserDefined = new List<UserDefined>();
								cntct.UserDefined.Add(new UserDefined() { Value = value, Key = type });
							}
						}
						break;
					default:
						// An unknown name is the only switch path that sets bReturn to false
						// directly.
						lastError.SetError("Invalid field name specified", GMErrors.INVALID_PARAM, field);
						bReturn = false;
						break;
				} //end of switch statement

			}
			catch (Exception ex)
			{
				lastError.SetError("Exception setting field data", GMErrors.GENERAL_ERROR, ex.Message);
				bReturn = false;
			}

			return bReturn;
		}

		//Pass in a Person object already opened via OpenRecord call and pass in the m_field value you want to retrieve
		//and this call will return the value for the requested m_field.
		//This routine does not throw an exception on error but instead the lastError property is set

 
		private string GetAddress(IList<Address> addrs, string field, string type)
		{
			// Reads one field from the first address whose Type matches ignoring case, with an
			// untyped address standing for "work", the same rule SetAddress uses. No list or no
			// matching address gives an empty string, and an unknown field gives "!!ERROR!!" with
			// lastError set.
			string strReturn = "";
			
			try
			{
				if (addrs == null)
				{
					return strReturn;
				}

				Address addr =  null;
				foreach (Address e in addrs)
				{
					if (e != null && e.Type != null && e.Type.ToLower() == type.ToLower())
					{
						addr = e;
						break;
					}
					if (e.Type == null && type.ToLower() == "work")
					{
						addr = e;
						break;
					}
				}
				if (addr == null)
				{
					return strReturn;
				}
				switch (field.ToLower())
				{
					case "addressstreet":
						strReturn = addr.StreetAddress;
						break;
					case "addresscity":
						strReturn = addr.City;
						break;
					case "addressstate":
					case "addressregion":
						strReturn = addr.Region;
						break;
					case "addressextended":
						strReturn = addr.ExtendedAddress;
						break;
					case "addresszip":
					case "addresspostalcode":
						strReturn = addr.PostalCode;
						break;
					case "addresscountry":
						strReturn = addr.Country;
						break;
					case "addresscountrycode":
						strReturn = addr.CountryCode;
						break;
					case "addresspobox":
						strReturn = addr.PoBox;
						break;
					case "addressformatted":
					case "addressformattedvalue":
						// The formatted value can be read here although SetAddress rejects it as
						// input; it comes from the server or from the rebuild done on every
						// SetAddress write.
						strReturn = addr.FormattedValue;
						break;
					default:
						lastError.SetError("Invalid field name specified", GMErrors.INVALID_PARAM, field);
						return "!!ERROR!!";
				}
			}
			catch (Exception ex)
			{
				throw;
			}

			return strReturn;
		}


		/// <summary>
		/// Unlike SetImClients, the loop has no break, so with several entries of one type the last
		/// one is read.
		/// </summary>
		private string GetImClients(IList<ImClient> ims, string field, string type)
		{
			string strReturn = "";
			
			try
			{
				if (ims == null)
				{
					return strReturn;
				}
				ImClient im = null;
				foreach (ImClient e in ims)
				{
					if (e.Type != null && e.Type.ToLower() == type.ToLower())
					{
						im = e;
					}
				}
				if (im == null)
				{
					return strReturn;
				}
				switch (field.ToLower())
				{
					case "improtocolformatted":
						strReturn = im.FormattedProtocol;
						break;
					case "imprimary":
						strReturn = im.Metadata.Primary == true ? "true" : "false";
						break;
					case "improtocol":
						strReturn = im.Protocol;
						break;
					case "imusername":
						strReturn = im.Username;
						break;
					default:
						lastError.SetError("Invalid field name specified", GMErrors.INVALID_PARAM, field);
						return "!!ERROR!!";
				}
			}
			catch (Exception ex)
			{
				throw;
			}

			return strReturn;
		}

    /// <summary>
    /// Reads from the first name only. A null or empty list gives an empty string, and an unknown
    /// field gives "!!ERROR!!".
    /// </summary>
    private string GetName (IList<Name> names, string field, string type)
    {
			string strReturn = "";
			try
			{
				if (names == null)
				{
					return strReturn;
				}
				if (names.Count == 0)
				{
					return strReturn;
				}
				Name nm = names[0];
				switch (field.ToLower())
				{
					case "displayname":
						strReturn = nm.DisplayName;
						break;
					case "displaynamelastfirst":
						strReturn = nm.DisplayNameLastFirst;
						break;
					case "familyname":
						strReturn = nm.FamilyName;
						break;
					case "givenname":
						strReturn = nm.GivenName;
						break;
					case "prefix":
						strReturn = nm.HonorificPrefix;
						break;
					case "suffix":
						strReturn = nm.HonorificSuffix;
						break;
					case "middlename":
						strReturn = nm.MiddleName;
						break;
					default:
						lastError.SetError("Invalid field name specified", GMErrors.INVALID_PARAM, field);
						return "!!ERROR!!";
				}
			}
			catch (Exception ex)
			{
				throw;
			}

			return strReturn;
        }

        /// <summary>
        /// Scans every organization and keeps the last match, with an untyped entry counting as
        /// "work". This can be a different entry from the one SetOrganization edits, which is the
        /// first match.
        /// </summary>
        private string GetOrganization(IList<Organization> orgs, string field, string type)
        {
			string strReturn = "";
			try
			{
				if (orgs == null)
				{
					return strReturn;
				}
				Organization org = null;
				foreach (Organization e in orgs)
				{
					if (e.Type == null)
					{
						if (type.ToLower() == "work")
						{
							org = e;
						}
					}
					else if (e.Type.ToLower() == type.ToLower())
					{
						org = e;
					}
				}
				if (org == null)
				{
					return strReturn;
				}
				switch (field.ToLower())
				{
					case "organizationiscurrent":
						strReturn = (org.Current == null || org.Current == false) ? "false" : "true";
						break;
					case "organizationdepartment":
						strReturn = org.Department;
						break;
					case "organizationdomain":
						strReturn = org.Domain;
						break;
					case "organizationenddate":
						{
							Google.Apis.PeopleService.v1.Data.Date date = org.EndDate;
							// Year, month and day must all be present. The result is the current
							// culture's default DateTime text, which includes a midnight time.
							DateTime dt = new DateTime((int)date.Year, (int)date.Month, (int)date.Day);
							strReturn = dt.ToString();
						}
						break;
					case "organizationjobdescription":
						strReturn = org.JobDescription;
						break;
					case "organizationlocation":
						strReturn = org.Location;
						break;
					case "organizationname":
						strReturn = org.Name;
						break;
					case "organizationstartdate":
						{
							Google.Apis.PeopleService.v1.Data.Date date = org.StartDate;
							DateTime dt = new DateTime((int)date.Year, (int)date.Month, (int)date.Day);
							strReturn = dt.ToString();
						}
						break;
					case "organizationsymbol":
						strReturn = org.Symbol;
						break;
					case "organizationtitle":
						strReturn = org.Title;
						break;
					default:
						lastError.SetError("Invalid field name specified", GMErrors.INVALID_PARAM, field);
						return "!!ERROR!!";
				}
			}
			catch (Exception ex)
			{
				throw;
			}

			return strReturn;
        }


        /// <summary>
        /// Reverses SetFieldData over the same names, plus "bodytype", and returns an empty string
        /// when the needed list is absent. Single-value fields read index 0, while typed fields
        /// choose an entry by type. An unknown name sets lastError and returns an empty string; an
        /// exception returns "!!ERROR!!".
        /// </summary>
        public string GetFieldData(Person cntct, string field, string type)
        {
            string strReturn = "";
            try
            {
                switch (field.ToLower())
                {
                    case "etag":
                        strReturn = cntct.ETag;
                        break;
                    case "id":
                    case "resourcename":
                        strReturn = cntct.ResourceName;
                        break;
                    case "addressstreet":
                    case "addressextended":
                    case "addresscity":
                    case "addressstate":
                    case "addresszip":
                    case "addresscountry":
                    case "addresscountrycode":
                    case "addresspobox":
                    case "addressregion":
                    case "addresspostalcode":
                    case "addressformatted":
                    case "addressformattedvalue":
                        if (cntct.Addresses == null)
                        {
                            break;
                        }
                        strReturn = GetAddress(cntct.Addresses, field, type);
                        break;
                    case "agerange":
                    case "ageranges":
                        if (cntct.AgeRanges == null)
                        {
                            break;
                        }
                        if (cntct.AgeRanges.Count > 0)
                        {
                            strReturn = cntct.AgeRanges[0].AgeRange;
                        }
                        else
                        {
                            // A present but empty list gives the People API's unspecified age
                            // range value instead of an empty string.
                            strReturn = "AGE_RANGE_UNSPECIFIED";
                        }
                        break;
                    case "body":
                    case "biographies":
                        if (cntct.Biographies == null)
                        {
                            break;
                        }
                        if (cntct.Biographies.Count > 0)
                        {
                            strReturn = cntct.Biographies[0].Value;
                        }
                        break;
                    // bodytype has no case in SetFieldData; the content type is written there
                    // through the type argument of "body".
                    case "bodytype":
                        if (cntct.Biographies == null)
                        {
                            break;
                        }
                        if (cntct.Biographies.Count > 0)
                        {
                            strReturn = cntct.Biographies[0].ContentType;
                        }
                        break;
                    case "birthday":
                        if (cntct.Birthdays == null)
                        {
                            break;
                        }
                        // Only the first birthday is read, and its structured date is used rather
                        // than the stored text. A birthday without a date gives its text, and a
                        // date without a year the culture's month and day.
                        Google.Apis.PeopleService.v1.Data.Date date = cntct.Birthdays[0].Date;
                        if (date == null)
                        {
                            strReturn = cntct.Birthdays[0].Text ?? "";
                            break;
                        }
                        if (date.Year == null)
                        {
                            // 2000 is a leap year, so 29 February can be shown too.
                            strReturn = new DateTime(2000, (int)date.Month, (int)date.Day).ToString("M");
                            break;
                        }
						// A full date becomes the current culture's default DateTime text, with
						// its time part.
						DateTime dt = new DateTime((int)date.Year, (int)date.Month, (int)date.Day);
						strReturn = dt.ToString();
						break;
                    case "braggingrights":
                        if (cntct.BraggingRights == null)
                        {
                            break;
                        }
                        // A present list is read at index 0 here and in the similar cases below,
                        // so an empty list throws and the catch turns it into "!!ERROR!!".
                        strReturn = cntct.BraggingRights[0].Value;
                        break;
                    case "emailaddress":
                        if (cntct.EmailAddresses == null)
                        {
                            break;
                        }
                        // There is no early exit: the last qualifying entry wins, and an untyped
                        // address qualifies for any type. With [untyped "a", home "b"], type
                        // "home" yields "b" and type "work" yields "a".
                        foreach (EmailAddress e in cntct.EmailAddresses)
                        {
                            if (e.Type == null)
                            {
                                strReturn = e.Value;
                            }
                            else if (e.Type.ToLower() == type.ToLower())
                            {
                                strReturn = e.Value;
                            }
                        }
                        break;
                    case "eventdate":
                        {
                            if (cntct.Events == null)
                            {
                                break;
                            }
                            // The inner break ends the foreach at the first event of this type;
                            // the break after the block then leaves the switch.
                            foreach (Event e in cntct.Events)
                            {
                                if (e.Type != null && e.Type.ToLower() == type.ToLower())
                                {
                                    // date and dt were declared in the birthday section. A switch
                                    // block is one scope, so they are reused here.
                                    date = e.Date;
                                    dt = new DateTime((int)date.Year, (int)date.Month, (int)date.Day);
                                    strReturn = dt.ToString();
                                    break;
                                }
                            }
                        }
                        break;
                    case "gender":
                        if (cntct.Genders == null)
                        {
                            break;
                        }
                        strReturn = cntct.Genders[0].Value;
                        break;
                    case "improtocolformatted":
                    case "imprimary":
                    case "improtocol":
                    case "imusername":
                        if (cntct.ImClients == null)
                        {
                            break;
                        }
                        strReturn = GetImClients(cntct.ImClients, field, type);
                        break;
                    case "interests":
                        if (cntct.Interests == null)
                        {
                            break;
                        }
                        strReturn = cntct.Interests[0].Value;
                        break;
                    case "locales":
                        if (cntct.Locales == null)
                        {
                            break;
                        }
                        strReturn = cntct.Locales[0].Value;
                        break;
                    case "domainmembership":
                        if (cntct.Memberships == null)
                        {
                            break;
                        }
                        foreach (Membership m in cntct.Memberships)
                        {
                            if (m.DomainMembership != null)
                            {
                                // Only the first domain membership found is reported, and an
                                // absent InViewerDomain reads as "false".
                                strReturn = (m.DomainMembership.InViewerDomain == null || m.DomainMembership.InViewerDomain == false) ? "false" : "true";
                                break;
                            }
                        }
                        break;
                    case "contactgroupmembership":
                        if (cntct.Memberships == null)
                        {
                            break;
                        }
                        foreach (Membership m in cntct.Memberships)
                        {
                            if (m.ContactGroupMembership != null)
                            {
								// Group IDs are joined with CRLF and carry no contactGroups/
								// prefix, so they cannot be passed to OpenFolder as they stand.
								if (strReturn == "")
								{
									strReturn = m.ContactGroupMembership.ContactGroupId;
								}
								else
								{
									strReturn = string.Format("{0}\r\n{1}", strReturn, m.ContactGroupMembership.ContactGroupId);
								}
							}
                        }
                        break;
                    case "displayname":
                    case "displaynamelastfirst":
                    case "familyname":
                    case "givenname":
                    case "prefix":
                    case "suffix":
                    case "middlename":
                        if (cntct.Names == null)
                        {
                            break;
                        }
                        strReturn = GetName(cntct.Names, field, type);
                        break;
                    case "nickname":
                        if (cntct.Nicknames == null)
                        {
                            break;
                        }
                        foreach (Nickname nn in cntct.Nicknames)
                        {
                            // An entry qualifies when it is untyped, or for any entry when type is
                            // "default", or when its type matches; the last qualifying entry wins.
                            // With [untyped "x", "maiden" "y"], type "default" yields "y".
                            if (nn.Type == null)
                            {
                                strReturn = nn.Value;
                            }
							else if (type.ToLower() == "default")
							{
								strReturn = nn.Value;
							}
							else if (nn.Type.ToLower() == type.ToLower())
                            {
                                strReturn = nn.Value;
                            }
                        }
                        break;
                    case "occupation":
                        if (cntct.Occupations == null)
                        {
                            break;
                        }
                        strReturn = cntct.Occupations[0].Value;
                        break;
                    case "organizationiscurrent":
                    case "organizationdepartment":
                    case "organizationdomain":
                    case "organizationenddate":
                    case "organizationjobdescription":
                    case "organizationlocation":
                    case "organizationname":
                    case "organizationstartdate":
                    case "organizationsymbol":
                    case "organizationtitle":
                        if (cntct.Organizations == null)
                        {
                            break;
                        }
                        strReturn = GetOrganization(cntct.Organizations, field, type);
                        break;
                    case "phonenumber":
                        if (cntct.PhoneNumbers == null)
                        {
                            break;
                        }
                        foreach (PhoneNumber pn in cntct.PhoneNumbers)
                        {
                            // As with relations and URLs below, the last entry whose type matches
                            // is returned, and untyped entries are never returned.
                            if (pn.Type != null && pn.Type.ToLower() == type.ToLower())
                            {
                                strReturn = pn.Value;
                            }
                        }
                        break;
                    case "photourl":
                        if (cntct.Photos == null)
                        {
                            break;
                        }
                        strReturn = cntct.Photos[0].Url;
                        break;
                    case "relation":
                        if (cntct.Relations == null)
                        {
                            break;
                        }
                        foreach (Relation re in cntct.Relations)
                        {
                            if (re.Type != null && re.Type.ToLower() == type.ToLower())
                            {
                                strReturn = re.Person;
                            }
                        }
                        break;
                    case "relationshipinterest":
                        if (cntct.RelationshipInterests == null)
                        {
                            break;
                        }
                        strReturn = cntct.RelationshipInterests[0].Value;
                        break;
                    case "relationshipstatus":
                        if (cntct.RelationshipStatuses == null)
                        {
                            break;
                        }
                        strReturn = cntct.RelationshipStatuses[0].Value;
                        break;
                    case "residences":
                        if (cntct.Residences == null)
                        {
                            break;
                        }
                        strReturn = cntct.Residences[0].Value;
                        break;
                    case "skill":
                        if (cntct.Skills == null)
                        {
                            break;
                        }
                        strReturn = cntct.Skills[0].Value;
                        break;
                    case "tagline":
                        if (cntct.Taglines == null)
                        {
                            break;
                        }
                        strReturn = cntct.Taglines[0].Value;
                        break;
                    case "url":
                        if (cntct.Urls == null)
                        {
                            break;
                        }
                        foreach (Google.Apis.PeopleService.v1.Data.Url url in cntct.Urls)
                        {
                            if (url.Type != null && url.Type.ToLower() == type.ToLower())
                            {
                                strReturn = url.Value;
                            }
                        }
                        break;
                    case "userdefined":
                        if (cntct.UserDefined == null)
                        {
                            break;
                        }
                        foreach (UserDefined ud in cntct.UserDefined)
                        {
                            // Keys are compared ignoring case, and the last matching key wins.
                            if (ud.Key.ToLower() == type.ToLower())
                            {
                                strReturn = ud.Value;
                            }
                        }
                        break;
                    default:
						lastError.SetError("Invalid field name specified", GMErrors.INVALID_PARAM, field);
						// An unknown name returns an empty string, so callers can tell it from an
						// empty field only through lastError.
						strReturn = "";
                        break;
                }
            }
            catch (Exception ex)
            {
				// Any exception, such as a null cntct or field or an empty list read at index 0,
				// becomes "!!ERROR!!".
				lastError.SetError("Exception setting field data", GMErrors.GENERAL_ERROR, ex.Message);
				strReturn = "!!ERROR!!";
			}

            return strReturn;
        }
    }
}
