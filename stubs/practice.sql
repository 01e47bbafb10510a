-- Stand-in for the practice software's own database (Best Practice or Medical Director), which
-- cannot be had here: the plainest schema that LanraTec.Data.PracticeSoftware reads, and a few seed
-- rows. Loaded afresh on every run by stubs/start-database.
SET client_min_messages = warning;
DROP TABLE IF EXISTS consultations, prescriptions, drugs, patients, practitioners, software_version;

CREATE TABLE practitioners (
    id integer PRIMARY KEY,
    first_name text NOT NULL,
    surname text NOT NULL,
    username text NOT NULL UNIQUE
);

CREATE TABLE patients (
    id integer PRIMARY KEY,
    practitioner_id integer NOT NULL REFERENCES practitioners (id),
    first_names text NOT NULL,
    middle_names text,
    surnames text NOT NULL,
    date_of_birth date,
    gender text,
    address_line1 text,
    address_line2 text,
    suburb text,
    state text,
    postcode text,
    home_phone text,
    mobile_phone text,
    enabled boolean NOT NULL DEFAULT true,
    bp_status_code integer NOT NULL DEFAULT 0,
    md_status_code text
);

CREATE TABLE drugs (
    drug_number integer PRIMARY KEY,
    name text NOT NULL
);

CREATE TABLE consultations (
    id integer PRIMARY KEY,
    practitioner_id integer NOT NULL REFERENCES practitioners (id),
    patient_id integer NOT NULL REFERENCES patients (id),
    consulted_at timestamp NOT NULL DEFAULT now()
);

CREATE TABLE prescriptions (
    id integer PRIMARY KEY,
    practitioner_id integer NOT NULL REFERENCES practitioners (id),
    patient_id integer NOT NULL REFERENCES patients (id),
    drug_number integer NOT NULL REFERENCES drugs (drug_number),
    is_repeat boolean NOT NULL DEFAULT false,
    prescribed_at timestamp NOT NULL DEFAULT now()
);

CREATE TABLE software_version (
    version text NOT NULL
);

INSERT INTO practitioners VALUES
    (1, 'Alice', 'Nguyen', 'anguyen'),
    (2, 'Robert', 'Smith', 'rsmith');

INSERT INTO patients VALUES
    (101, 1, 'John', 'Paul', 'Citizen', '1970-03-14', 'male', '1 Main St', 'Unit 2', 'Springfield', 'NSW', '2000', '02 9000 0001', '0400 000 001', true, 0, 'A'),
    (102, 1, 'Mary', NULL, 'Jones', '1985-11-02', 'female', '5 High St', NULL, 'Riverton', 'VIC', '3000', '03 9000 0002', '0400 000 002', true, 0, 'A'),
    (103, 2, 'Peter', NULL, 'Brown', '1950-07-30', 'male', '9 Low Rd', NULL, 'Hillside', 'QLD', '4000', '07 3000 0003', '0400 000 003', false, 2, 'I'),
    (104, 2, 'Susan', 'Kay', 'White', '1992-01-20', 'female', '3 Bay Pde', NULL, 'Seaview', 'WA', '6000', '08 9000 0004', '0400 000 004', true, 0, 'A'),
    (105, 2, 'Grace', NULL, 'Lee', '1948-05-09', 'female', '7 Hill St', NULL, 'Hillside', 'QLD', '4000', '07 3000 0005', '0400 000 005', false, 3, 'D'),
    (106, 1, 'Tom', NULL, 'Quill', '2001-09-17', 'male', '2 Creek Rd', NULL, 'Riverton', 'VIC', '3000', '03 9000 0006', '0400 000 006', true, 0, 'A');

INSERT INTO drugs VALUES
    (5001, 'Amoxicillin 500 mg capsule'),
    (5002, 'Metformin 500 mg tablet'),
    (5003, 'Atorvastatin 20 mg tablet');

INSERT INTO consultations (id, practitioner_id, patient_id) VALUES
    (1, 1, 101), (2, 1, 102), (3, 2, 103), (4, 1, 101), (5, 2, 104);

INSERT INTO prescriptions (id, practitioner_id, patient_id, drug_number, is_repeat, prescribed_at) VALUES
    (1, 1, 101, 5001, false, now()),
    (2, 1, 102, 5002, true, now() - interval '2 days'),
    (3, 2, 103, 5003, true, now()),
    (4, 1, 101, 5003, true, now()),
    (5, 2, 104, 5002, false, now());

INSERT INTO software_version VALUES ('4.1.0.22');
