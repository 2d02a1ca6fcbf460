(function () {
    var configElement = document.getElementById('ukpl-config');
    if (!configElement) return;
    var config = JSON.parse(configElement.textContent);
    var texts = config.texts;
    var form = configElement.closest('form') || document;
    var names = { company: 'Company', line1: 'Address1', line2: 'Address2', city: 'City', county: 'County', postcode: 'ZipPostalCode', country: 'CountryId' };

    function field(key) { return form.querySelector('[id$="_' + names[key] + '"], [id="' + names[key] + '"]'); }
    function row(element) { return element && (element.closest('.inputs, label, tr') || element); }

    var box = document.createElement('div');
    box.className = 'ukpl-box';
    box.innerHTML = '<label></label> <input type="text" class="ukpl-postcode" /> <button type="button" class="ukpl-find"></button>' +
        ' <a href="#" class="ukpl-manual"></a><select class="ukpl-hidden"></select><div class="ukpl-message"></div>';
    box.querySelector('label').textContent = texts.label;
    var input = box.querySelector('input'), button = box.querySelector('button'), select = box.querySelector('select'),
        message = box.querySelector('.ukpl-message'), manual = box.querySelector('.ukpl-manual');
    input.placeholder = texts.placeholder;
    button.textContent = texts.button;
    manual.textContent = texts.manual;
    var first = field('company') || field('line1');
    if (first) row(first).parentNode.insertBefore(box, row(first)); else form.appendChild(box);

    function showFields(show) {
        Object.keys(names).forEach(function (key) { var f = field(key); if (f) row(f).classList.toggle('ukpl-hidden', !show); });
    }
    if (config.hideFields) showFields(false);
    manual.onclick = function (e) { e.preventDefault(); showFields(true); };

    function say(text, isError) { message.textContent = text || ''; message.className = 'ukpl-message' + (isError ? ' ukpl-error' : ''); }

    function post(url, data) {
        var body = new FormData();
        Object.keys(data).forEach(function (k) { body.append(k, data[k]); });
        body.append(config.tokenName, config.token);
        return fetch(url, { method: 'POST', body: body, credentials: 'same-origin' }).then(function (r) { return r.json(); });
    }

    function fail(json) {
        var code = json.code || '';
        if (/InvalidPostcode$/.test(code)) say(texts.invalid, true);
        else if (/NotFound$/.test(code)) {
            say(texts.notFound, true);
            if (json.suggestions && json.suggestions.length) {
                message.appendChild(document.createTextNode(' ' + texts.didYouMean + ' '));
                json.suggestions.forEach(function (s) {
                    var link = document.createElement('span');
                    link.className = 'ukpl-suggestion';
                    link.textContent = s;
                    link.onclick = function () { input.value = s; find(); };
                    message.appendChild(link);
                });
            }
        }
        else if (/RateLimited$/.test(code)) say(texts.rateLimit, true);
        else say(texts.unavailable, true);
    }

    function fill(address) {
        ['company', 'line1', 'line2', 'city', 'county', 'postcode'].forEach(function (key) { var f = field(key); if (f) f.value = address[key] || ''; });
        var country = field('country');
        if (country) {
            var id = (config.dependencyCountryIds || {})[address.countryIso] || config.countryIds[0];
            country.value = String(id);
            country.dispatchEvent(new Event('change', { bubbles: true }));
        }
        showFields(true);
        say(texts.filled);
    }

    var found = [], postcode = '';
    function find() {
        say(texts.searching);
        select.classList.add('ukpl-hidden');
        post(config.findUrl, { postcode: input.value }).then(function (json) {
            if (!json.success) return fail(json);
            found = json.addresses;
            postcode = json.postcode;
            select.innerHTML = '';
            var prompt = document.createElement('option');
            prompt.textContent = texts.select;
            select.appendChild(prompt);
            found.forEach(function (a, i) { var o = document.createElement('option'); o.value = i; o.textContent = a.label; select.appendChild(o); });
            select.classList.remove('ukpl-hidden');
            say((texts.selectCount || '').replace('{0}', found.length));
        }, function () { say(texts.unavailable, true); });
    }
    button.onclick = find;
    input.onkeydown = function (e) { if (e.key === 'Enter') { e.preventDefault(); find(); } };
    select.onchange = function () {
        var address = found[select.value];
        if (!address) return;
        if (address.complete) return fill(address);
        post(config.retrieveUrl, { postcode: postcode, id: address.id }).then(function (json) {
            if (json.success) fill(json.address); else fail(json);
        }, function () { say(texts.unavailable, true); });
    };
})();
