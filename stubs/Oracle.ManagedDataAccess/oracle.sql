-- Stand-in for the Oracle built-ins that spanmargin's given SQL calls and PostgreSQL lacks.
CREATE OR REPLACE FUNCTION nvl(value anycompatible, fallback anycompatible) RETURNS anycompatible
    LANGUAGE sql IMMUTABLE AS 'SELECT coalesce(value, fallback)';

-- TO_NUMBER(text, format, nls_parameters): the NLS parameters only name the decimal character.
CREATE OR REPLACE FUNCTION to_number(value text, format text, nls text) RETURNS numeric
    LANGUAGE sql IMMUTABLE AS 'SELECT to_number(value, format)';
