	// Runtime of every generated icon script. The grid calls each returned function as
	// fn(rowData, userLCID): row[name] is the text the grid shows, row[name + "_Value"] the raw value.
	const _d365Now = new Date();
	const CURRENT_USER = (function () {
		try { return Xrm.Utility.getGlobalContext().userSettings.userId; } catch (e) { return ""; }
	})();
	const TODAY = new Date(_d365Now.getFullYear(), _d365Now.getMonth(), _d365Now.getDate());
	const CURRENT_YEAR = _d365Now.getFullYear();
	const CURRENT_MONTH = _d365Now.getMonth() + 1;
	const CURRENT_DAY = _d365Now.getDate();
	const CURRENT_HOUR = _d365Now.getHours();
	const CURRENT_MINUTE = _d365Now.getMinutes();
	const SUNDAY = 0, MONDAY = 1, TUESDAY = 2, WEDNESDAY = 3, THURSDAY = 4, FRIDAY = 5, SATURDAY = 6;
	function ADD_DAYS(date, days) {
		const result = new Date(date.getTime());
		result.setDate(result.getDate() + days);
		return result;
	}
	// An unknown operator holds.
	function TRUE() { return true; }
	const d365Icons = (function () {
		let licensed = null;
		const RAW_TYPES = ["Picklist", "State", "Status", "Boolean", "Lookup", "Owner", "Customer", "DateTime", "Integer", "Decimal", "Double", "Money", "BigInt"];
		const NUMBER_TYPES = ["Picklist", "State", "Status", "Integer", "Decimal", "Double", "Money", "BigInt"];
		// Asks the organization once per page whether it is licensed; no answer is no.
		function status() {
			if (licensed === null) {
				licensed = false;
				try {
					const request = new XMLHttpRequest();
					request.open("POST", Xrm.Utility.getGlobalContext().getClientUrl() + "/api/data/v9.2/pl_HttpServices", false);
					request.setRequestHeader("Content-Type", "application/json; charset=utf-8");
					request.setRequestHeader("Accept", "application/json");
					request.setRequestHeader("OData-MaxVersion", "4.0");
					request.setRequestHeader("OData-Version", "4.0");
					request.send(JSON.stringify({ f: "LoadOnce", i: "{}" }));
					licensed = request.status === 200 && JSON.parse(JSON.parse(request.responseText).o).Status === "ok";
				} catch (e) {
					licensed = false;
				}
			}
			return licensed;
		}
		function read(row, name, type) {
			const raw = row[name + "_Value"];
			return RAW_TYPES.indexOf(type) >= 0 && raw !== undefined && raw !== null ? raw : row[name];
		}
		function toDate(value) {
			if (value instanceof Date) return value;
			const parts = /^(\d{4})-(\d{2})-(\d{2})(?:[T ](\d{2}):(\d{2})(?::(\d{2}))?(?:\.\d+)?)?$/.exec(String(value));
			const date = parts ? new Date(+parts[1], parts[2] - 1, +parts[3], +(parts[4] || 0), +(parts[5] || 0), +(parts[6] || 0)) : new Date(value);
			return isNaN(date.getTime()) ? null : date;
		}
		// The comparable form of a value for the column's type and compare type; null when empty.
		function key(value, type, compareType) {
			if (value === undefined || value === null || value === "") return null;
			if (type === "Boolean") return value === true || value === 1 || /^(1|true)$/i.test(String(value)) ? 1 : 0;
			if (NUMBER_TYPES.indexOf(type) >= 0) return isNaN(Number(value)) ? null : Number(value);
			if (type === "Lookup" || type === "Owner" || type === "Customer") return String(value).replace(/[{}]/g, "").toLowerCase();
			if (type === "DateTime") {
				if (compareType !== "Date" && compareType !== "DateTime" && !(value instanceof Date) && !isNaN(Number(value))) return Number(value);
				const date = toDate(value);
				if (date === null) return isNaN(Number(value)) ? null : Number(value);
				switch (compareType) {
					case "DateTime": return date.getTime();
					case "Year": return date.getFullYear();
					case "Month": return date.getMonth() + 1;
					case "Day": return date.getDate();
					case "Hour": return date.getHours();
					case "Minute": return date.getMinutes();
					case "DayName": return date.getDay();
					default: return date.getFullYear() * 10000 + (date.getMonth() + 1) * 100 + date.getDate();
				}
			}
			return String(value).toLowerCase();
		}
		function left(row, name, type, compareType) {
			return key(read(row, name, type), type, compareType);
		}
		function right(row, value, type, compareType) {
			return key(compareType === "Field" ? read(row, value, type) : value, type, compareType);
		}
		function compare(row, name, value, type, compareType) {
			const a = left(row, name, type, compareType), b = right(row, value, type, compareType);
			if (a === null || b === null) return a === b ? 0 : NaN;
			return a < b ? -1 : a > b ? 1 : 0;
		}
		function inList(row, name, value, type, compareType) {
			return String(value).split(";").some(function (item) { return compare(row, name, item.trim(), type, compareType) === 0; });
		}
		// Text operators compare the shown text, ignoring case.
		function text(row, name) {
			const value = row[name];
			return value === undefined || value === null ? "" : String(value).toLowerCase();
		}
		function textRight(row, value, compareType) {
			return compareType === "Field" ? text(row, value) : String(value === undefined || value === null ? "" : value).toLowerCase();
		}
		function hasData(row, name) {
			return [row[name], row[name + "_Value"]].some(function (value) { return value !== undefined && value !== null && value !== ""; });
		}
		return {
			status: status,
			equals: function (row, name, value, type, compareType) { return compare(row, name, value, type, compareType) === 0; },
			doesnotequal: function (row, name, value, type, compareType) { return compare(row, name, value, type, compareType) !== 0; },
			isgreaterthan: function (row, name, value, type, compareType) { return compare(row, name, value, type, compareType) > 0; },
			isgreaterthanorequalto: function (row, name, value, type, compareType) { return compare(row, name, value, type, compareType) >= 0; },
			islessthan: function (row, name, value, type, compareType) { return compare(row, name, value, type, compareType) < 0; },
			islessthanorequalto: function (row, name, value, type, compareType) { return compare(row, name, value, type, compareType) <= 0; },
			containsvalue: function (row, name, value, type, compareType) { return inList(row, name, value, type, compareType); },
			doesnotcontainvalue: function (row, name, value, type, compareType) { return !inList(row, name, value, type, compareType); },
			containstext: function (row, name, value, type, compareType) { return text(row, name).indexOf(textRight(row, value, compareType)) >= 0; },
			doesnotcontaintext: function (row, name, value, type, compareType) { return text(row, name).indexOf(textRight(row, value, compareType)) < 0; },
			containsdata: function (row, name) { return hasData(row, name); },
			doesnotcontaindata: function (row, name) { return !hasData(row, name); },
			beginswith: function (row, name, value, type, compareType) { return text(row, name).startsWith(textRight(row, value, compareType)); },
			doesnotbeginwith: function (row, name, value, type, compareType) { return !text(row, name).startsWith(textRight(row, value, compareType)); },
			endswith: function (row, name, value, type, compareType) { return text(row, name).endsWith(textRight(row, value, compareType)); },
			doesnotendwith: function (row, name, value, type, compareType) { return !text(row, name).endsWith(textRight(row, value, compareType)); }
		};
	})();
